/*
 * Scans one device and builds its asset data, then looks for a 52-character asset tag and an
 * appliance ID to send as extra key/value details. Scan first calls ScanDevice, then runs a fixed
 * list of populate methods by reflection into tCims. If WMI succeeded, it looks for the tag in
 * WMI, then the registry, then a remote file copied by a time-limited worker thread. It can then
 * write a new tag remotely when probe tagging is enabled, and it reads the appliance ID from a
 * copied config file. If WMI failed on a device not flagged as Mac or Linux, it tries a tag file
 * on the admin share instead. Results are shared through instance fields such as tCims,
 * tKeyValuePairs and the tagValue fields. ScanSNMP is a separate SNMP-only path that calls its
 * populate methods directly.
 */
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
        /// <summary>
        /// Reports its outcome through scanCompleteHandler as "ok" or "nok" and always returns
        /// true, so callers must use the handler to learn whether the scan worked. The steps run in
        /// this order: precheck, device scan, populate steps, tag and appliance lookups, handler,
        /// timer disposal.
        /// </summary>
        public object Scan(object obj) {

            // Runs outside the try block, so an exception thrown here leaves Scan without invoking
            // scanCompleteHandler or disposing m_Timer.
            RunDiscoveryPrecheck();
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("{0} Scan started, the thread is {1}", this.m_ScanIP, this.m_workItemInfo.ThreadName);
            }

            bool scanSucceeded = false;
            // These per-scan flags are cleared so values from an earlier call on the same instance
            // do not carry over; DetectVmWare may set isEsx, and isMacOrLinuxDevice gates the
            // admin-share fallback below.
            this.isEsx = false;
            this.isMacOrLinuxDevice = false;

            try
            {
                // Both serial fields start empty before ScanDevice and the populate steps run, so
                // a failed lookup leaves an empty string rather than the previous device's value.
                SystemEnclosureSerialNumber = string.Empty;

                SerialNumberHelper = string.Empty;


                this.m_start = DateTime.Now;
                // This one result decides whether the populate steps run and whether either
                // tag-lookup branch below runs at all.
                scanSucceeded = this.ScanDevice();
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("{0} Scan for IP {1}", this.m_ScanIP, scanSucceeded ? "succeeded" : "failed");
                }
            
                if (scanSucceeded)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan started populating result", this.m_ScanIP);
                    }
                    // A fresh result list for this scan; any data from an earlier scan on this
                    // instance is dropped here.
                    this.tCims = new List<T_CimData>();
                    // The array order is the execution order. DetectVmWare comes first so isEsx
                    // and m_isSnmpEnabled are set before the other steps run. Each entry must
                    // match a parameterless instance method by exact name, or that step is
                    // skipped.
                    string[] populateMethodNames = new string[]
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
                foreach (string name in populateMethodNames)
                {
                    // Type.EmptyTypes restricts the lookup to parameterless overloads, and
                    // NonPublic lets private methods such as DetectVmWare be found. A misspelled
                    // or renamed entry returns null and only produces a debug message, not an
                    // error.
                    MethodInfo method = typeof(NAAssetScanner).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        // Stamped before each step so the work item records when the step now
                        // running began.
                        this.m_workItemInfo.ExecutionTimestamp = DateTime.Now;
                        // An exception inside a step reaches here wrapped by reflection and ends
                        // the loop, so the remaining steps are skipped. The outer catch then sets
                        // scanSucceeded to false.
                        method.Invoke(this, null);
                    }
                    if (method == null && logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Can't find reflected method '{0}' by name to execute", name);
                    }
                }
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Scan finished populating result", this.m_ScanIP);
                }
            }
            if (logger.IsInfoEnabled)
            {
                // Logged whether or not the device scan succeeded, because wmiScanStatus chooses
                // between the two tag branches below.
                logger.InfoFormat("WMI query returned as {0}", this.wmiScanStatus);
            }

            // This branch and the admin-share branch below never both run, because one needs
            // wmiScanStatus to be Succeeded and the other needs it not to be. Tag sources are
            // tried in priority order: WMI, registry, then file.
            if (scanSucceeded && NAScanEngineStatus.Succeeded == this.wmiScanStatus)
                    {
                    WNetConnection wnetconn = null;
                    try
                    {
                        logger.InfoFormat($"WMI query is Successful checking for Registry and WMI Asset Tag values");

                        // Both checks always run and store their results in the fields tagValueWMI
                        // and tagValueReg, even when WMI already yields a tag, because
                        // CheckTagRequired later compares all of them.
                        if (CheckNcentralTagWMI(out tagValueWMI))
                        {
                            logger.DebugFormat("Ncentral Asset WMI value [{0}] ", tagValueWMI);
                        }
                        if (CheckNcentralTagReg(out tagValueReg))
                        {
                            logger.DebugFormat("Ncentral Asset Registry value [{0}] ", tagValueReg);
                        }

                        // A value counts only if its trimmed length is exactly 52; padded spaces
                        // are stripped before the length test and before storing. A 51-character
                        // WMI value falls through to the registry check.
                        if (!string.IsNullOrEmpty(tagValueWMI) && (tagValueWMI.Trim().Length == 52))
                        {
                            logger.InfoFormat($"Passing WMI value as extra details");
                            // This assigns a new list holding just this pair, replacing any list
                            // that was already in tKeyValuePairs.
                            this.tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair keyValuePair = new T_KeyValuePair();
                            keyValuePair.Key = "NcentralTag";
                            keyValuePair.Value = tagValueWMI.Trim();
                            this.tKeyValuePairs.Add(keyValuePair);                    
                        }
                        else if(!string.IsNullOrEmpty(tagValueReg) && (tagValueReg.Trim().Length == 52))
                        {
                            logger.InfoFormat($"Passing Registry value as extra details");
                            this.tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair keyValuePair = new T_KeyValuePair();
                            keyValuePair.Key = "NcentralTag";
                            keyValuePair.Value = tagValueReg.Trim();
                            this.tKeyValuePairs.Add(keyValuePair);                     
                        }
                        else
                        {
                            // trying to retrieve the remote file
                            
                            logger.DebugFormat($"Ncentral Tag Not found in WMI or Registry trying to retrieve the File Tag");
                            logger.DebugFormat($"Ncentral Tag Trying to parse the location for Asset Tag");
                            // The result is kept in parseLocSuccessed so the appliance-ID step
                            // below can decide whether it must parse the location again. wnetconn
                            // may come back null, and every later use checks for that.
                            parseLocSuccessed = this.ParseFileLocation(out wnetconn);

                            try
                            {
                                // An empty branovikFolderPath skips the whole file lookup, leaving
                                // tagValueFile unset by this step.
                                logger.DebugFormat("Checking branovikFolderPath [[{0}]", branovikFolderPath);

                                if (!string.IsNullOrEmpty(branovikFolderPath))
                                {
                                    if (wnetconn != null)
                                    {
                                        // The connection is opened on this thread before the copy
                                        // thread starts, and that thread receives the same object
                                        // as its argument.
                                        wnetconn.Connect();
                                    }
                                    logger.DebugFormat("branovikFolderPath is [{0}] ", branovikFolderPath);
                                    logger.DebugFormat("Targetpath is [{0}] ", targetPath);

                                    string tempFldr = Utility.GetTempFolder();
                                // The remote copy runs on its own thread so a stalled network
                                // share cannot block the scan longer than the join timeout below.
                                Thread thrd = new Thread(new ParameterizedThreadStart(this.CopyNcentralTag));

                                thrd.Name = "CopyNcentralTag";
                                thrd.Start(wnetconn);

                                // TimeSpan(0, 2, 0) is 0 hours, 2 minutes, 0 seconds, so the scan
                                // waits at most two minutes for the copy to finish.
                                bool didComplete = thrd.Join(new TimeSpan(0, 2, 0));

                                try
                                    {
                                        // Abort is inside its own try, so a failure to abort is
                                        // only logged and the code still goes on to dispose the
                                        // connection and check for the file.
                                        if (!didComplete)
                                        {
                                        logger.DebugFormat($"copy Ncentral Tag remotely Timed out aborting the thread");
                                        thrd.Abort();
                                        }
                                }
                                catch (Exception ex)
                                    {
                                        logger.ErrorFormat("copy Ncentral Tag thread aborted {0}", ex);
                                    }


                                    // The connection is disposed and nulled whether the copy
                                    // finished or timed out, which also makes the appliance-ID
                                    // step below parse the location again.
                                    if (wnetconn != null)
                                    {
                                        wnetconn.Dispose();
                                        wnetconn = null;

                                    }

                                    string tagPath = Path.Combine(tempFldr, m_ipaddr.ToString() + ".xml");
                                    // A missing file, for example after a timeout or failed copy,
                                    // means ReadXMLTag is not called and tagValueFile is not
                                    // written here.
                                    if (File.Exists(tagPath))
                                    {
                                        // The value is read from the NcentralAssetTag element
                                        // under /NcentralAsset, and the local copy is then deleted
                                        // so the next scan of this address cannot read a stale
                                        // file.
                                        this.ReadXMLTag(tagPath, "/NcentralAsset", "NcentralAssetTag", out tagValueFile);
                                        logger.DebugFormat($"Deleting the File");
                                        FileIOHelper.Delete(tagPath, logger);
                                    }
                                    // The same exact-52-after-trim rule used for the WMI and
                                    // registry values applies to the file value.
                                    if (!string.IsNullOrEmpty(tagValueFile) && (tagValueFile.Trim().Length == 52))
                                    {
                                        logger.InfoFormat($"Passing File value as extra details");

                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                        keyValuePair.Key = "NcentralTag";
                                        keyValuePair.Value = tagValueFile.Trim();
                                        this.tKeyValuePairs.Add(keyValuePair);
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
                                logger.ErrorFormat("Exception occurred during Ncentral File Tag Check {0} ", ex);
                            }
                        }

                        logger.DebugFormat($"Checking if probe tagging is enabled");
                        // A missing key, a non-string value (which fails the cast) or text that
                        // bool.Parse rejects, such as "1" or "yes", all end with
                        // m_isProbeTaggingEnabled set to false. Only text like "true" or "False"
                        // turns it on or off as written.
                        if (m_prop.Contains("NcentralAssetTaggingEnabled"))
                        {
                            try
                            {
                                logger.DebugFormat($"Property NcentralAssetTaggingEnabled Found parsing... ");
                                m_isProbeTaggingEnabled = bool.Parse((string)m_prop["NcentralAssetTaggingEnabled"]);
                                logger.DebugFormat("m_isProbeTaggingEnabled is [{0}]", m_isProbeTaggingEnabled);
                            }
                            catch(Exception ex)
                            {
                                logger.ErrorFormat("Error parsing NcentralAssetTaggingEnabled {0}", ex);
                                m_isProbeTaggingEnabled = false;
                            }
                        }
                        else
                        {
                            logger.ErrorFormat($"NcentralAssetTaggingEnabled was not found");
                        m_isProbeTaggingEnabled = false;
                        }
                    // Probe tagging has its own try so a failure here is logged and the
                    // appliance-ID step still runs.
                    try
                    {
                        if (m_isProbeTaggingEnabled)
                        {
                            logger.DebugFormat($"Checking if probe tagging is required");
                            bool taggingRequiredWMI = false;
                            bool taggingRequiredRegistry = false;
                            string UUID = "";
                            // CheckTagRequired looks at all three values found above and decides,
                            // for WMI and for the registry, whether a new tag must be written; it
                            // also supplies the UUID to write.
                            CheckTagRequired(tagValueWMI, out taggingRequiredWMI, tagValueReg, out taggingRequiredRegistry, tagValueFile, out UUID);

                            logger.DebugFormat("UUID is [{0}]", UUID);
                            logger.DebugFormat("New WMI tagging is required is      [{0}]", taggingRequiredWMI);
                            logger.DebugFormat("New Registry tagging is required is [{0}]", taggingRequiredRegistry);

                            // inputData uses the keys "wmi" and "registry" only for the targets
                            // that need a tag, and the results are read back from tagresult under
                            // the same keys.
                            Dictionary<string, string> inputData = new Dictionary<string, string>();
                            Dictionary<string, string> tagresult = new Dictionary<string, string>();
                            if (taggingRequiredWMI)
                                inputData.Add("wmi", UUID);
                            if (taggingRequiredRegistry)
                                inputData.Add("registry", UUID);

                            string tagWMI = "";
                            string tagRegistry = "";
                            // The remote host is contacted only when at least one target needs a
                            // tag; the WMI credentials and IP are reused, and the using block
                            // disposes the tagging object.
                            if (taggingRequiredWMI || taggingRequiredRegistry)
                            {
                                using (NcentralAssetTagRemote NCAsset = new NcentralAssetTagRemote(logger, m_wmiUserName,
                                            m_wmiPassword,
                                            m_ipaddr.ToString()))
                                {
                                    tagresult = NCAsset.CreateNcentralAssetTagRemote(inputData, true);
                                }

                                // If the result has no entry for the key, TryGetValue sets tagWMI
                                // to null, and the next line turns null or empty into an empty
                                // string, otherwise trimming the value.
                                tagresult.TryGetValue("wmi", out tagWMI);
                                tagWMI = string.IsNullOrEmpty(tagWMI) ? string.Empty : tagWMI.Trim();

                                tagresult.TryGetValue("registry", out tagRegistry);
                                tagRegistry = string.IsNullOrEmpty(tagRegistry) ? string.Empty : tagRegistry.Trim();
                            }
                            else
                            {
                                logger.DebugFormat($"Probe Tagging isn't required");
                            }

                            // A newly written tag is recorded only when tKeyValuePairs is still
                            // null, so a tag already found in WMI, the registry or the file takes
                            // precedence. If both targets were tagged successfully, only the WMI
                            // value is recorded, because the WMI block creates the list first.
                            if (taggingRequiredWMI)
                            {
                                if (!string.IsNullOrEmpty(tagWMI))
                                {
                                    logger.DebugFormat("tagWMI was successful [{0}]", tagWMI);
                                    if (this.tKeyValuePairs == null)
                                    {
                                        logger.InfoFormat("Passing WMI value as extra details after tagging by Probe");
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                        keyValuePair.Key = "NcentralTag";
                                        keyValuePair.Value = tagWMI;
                                        this.tKeyValuePairs.Add(keyValuePair);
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
                                    logger.DebugFormat("tagRegistry was successful [{0}]", tagRegistry);
                                    if (this.tKeyValuePairs == null)
                                    {
                                        logger.InfoFormat("Passing Registry value as extra details after tagging by Probe");
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                        keyValuePair.Key = "NcentralTag";
                                        keyValuePair.Value = tagRegistry;
                                        this.tKeyValuePairs.Add(keyValuePair);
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
                        logger.ErrorFormat("Exception occurred during probe tagging{0} ", ex);
                    }
                        // Runs whenever WMI succeeded, whether or not a tag was found or written
                        // above.
                        try
                        {
                            logger.DebugFormat($"Trying to Retrieve Agent Appliance ID from ApplainceConfig agent folder");
                            // The location is parsed again when the first parse failed or the
                            // connection is null; after the file copy above it is always null
                            // because it was disposed.
                            if (!parseLocSuccessed || wnetconn == null)
                            {
                                this.ParseFileLocation(out wnetconn);
                            }

                            // Without an agentFolder the appliance ID is not fetched and only a
                            // warning is logged.
                            if (!string.IsNullOrEmpty(this.agentFolder))
                            {
                                if (wnetconn != null)
                                {
                                    wnetconn.Connect();
                                }

                                string tempFldr = Utility.GetTempFolder();
                                // Uses the same pattern as the tag copy: a separate thread given
                                // the connection, at most a two-minute join, then abort on
                                // timeout, with the file landing in temp as
                                // "<ip>_ApplianceConfig.xml".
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
                                    logger.DebugFormat("thread aborted {0}", ex);
                                }
                                // Disposed whether or not the copy finished, before the local file
                                // is read.
                                if (wnetconn != null)
                                {
                                    wnetconn.Dispose();
                                    wnetconn = null;

                                }

                                string ApplianceConfigPath = Path.Combine(tempFldr, m_ipaddr.ToString() + "_ApplianceConfig.xml");
                                string ApplianceID = string.Empty;
                                if (File.Exists(ApplianceConfigPath))
                                {
                                    // Reads the ApplianceID element under /ApplianceConfig, then
                                    // deletes the local copy.
                                    this.ReadXMLTag(ApplianceConfigPath, "/ApplianceConfig", "ApplianceID", out ApplianceID);
                                    logger.DebugFormat($"Deleting the File");
                                    FileIOHelper.Delete(ApplianceConfigPath, logger);
                                }

                                logger.DebugFormat("Appliance ID is [{0}]", ApplianceID);
                                if (!string.IsNullOrEmpty(ApplianceID))
                                {

                                    logger.InfoFormat($"Passing Appliance ID as extra details");
                                    // Unlike the tag, the appliance ID has no length check and is
                                    // added to any existing list rather than replacing it, under
                                    // the key "Appliance ID".
                                    if (this.tKeyValuePairs == null)
                                    {
                                        this.tKeyValuePairs = new List<T_KeyValuePair>();
                                    }
                                    T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                    keyValuePair.Key = "Appliance ID";
                                    keyValuePair.Value = ApplianceID;
                                    this.tKeyValuePairs.Add(keyValuePair);
                                }
                                else
                                {
                                    logger.WarnFormat("ApplainceID returned null or empty from [{0}]", m_ipaddr.ToString());
                                }
                            }
                            else
                            {
                                logger.WarnFormat("Agent folder not Found [{0}]", this.agentFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.DebugFormat("Exception occurred during Appliance ID check {0} ", ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.DebugFormat("Exception occurred during tag, check tag or check appliance config {0} ", ex);
                    }

                }

            // Fallback for devices the scan reached but where WMI did not succeed; devices flagged
            // as Mac or Linux are skipped.
            if (scanSucceeded && !isMacOrLinuxDevice && NAScanEngineStatus.Succeeded != this.wmiScanStatus)
                    {
                        logger.DebugFormat($"Trying to access admin$ as last attempt to get NcentralTag");
                        string adminPath = "";
                        string tagadmin = "";
                        adminPath = @"\\" + m_ipaddr.ToString() + @"\ADMIN$\";
                        logger.DebugFormat("TargetPath is using agent [{0}] ", adminPath);
                        // The connection uses the WMI credentials and the targetPath field, and is
                        // passed to the copy thread.
                        WNetConnection notWMIRemoteConnection = new WNetConnection(m_wmiUserName, m_wmiPassword, this.targetPath);
                        try
                        {
                            string tempPath = "Temp";
                            string targetFile = @"NcentralAsset.xml";

                            Thread thrd = new Thread(new ParameterizedThreadStart(this.CopyAdminShareTag));
                            thrd.Name = "copyAdminShareTagThread";
                            thrd.Start(notWMIRemoteConnection);

                            // Same two-minute bound as the other copies. Here Abort is not wrapped
                            // in its own try, so an exception from it goes to the catch below,
                            // which disposes the connection.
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
                            // The remote source path is built only for the log line; the copy
                            // itself is done by CopyAdminShareTag, and the result is read from
                            // "<ip>.xml" in the local temp folder.
                            string orginalFileTagPath = targetPath + tempPath + @"\" + targetFile;
                            string tempFldr = Utility.GetTempFolder();
                            string newTagFilePath = Path.Combine(tempFldr, m_ipaddr.ToString() + ".xml");

                            logger.DebugFormat("File copied from [{0}] to [{1}] ", orginalFileTagPath, newTagFilePath);
                            if (File.Exists(newTagFilePath))
                            {
                                this.ReadXMLTag(newTagFilePath, "/NcentralAsset", "NcentralAssetTag", out tagadmin);
                                logger.DebugFormat($"Deleting the File");
                                FileIOHelper.Delete(newTagFilePath, logger);
                            }

                            logger.DebugFormat("Ncetral asset Tag under Admin Share value is [{0}] ", tagadmin);
                            logger.DebugFormat("Asset Tag from windows Temp is [{0}] ", tagadmin);

                            // Uses the same exact-52-after-trim rule. An existing list keeps its
                            // entries, and the tag is inserted at index 0 so it comes before them.
                            if (!string.IsNullOrEmpty(tagadmin) && (tagadmin.Trim().Length == 52))
                            {
                                if (this.tKeyValuePairs == null)
                                {
                                    this.tKeyValuePairs = new List<T_KeyValuePair>();
                                    T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                    keyValuePair.Key = "NcentralTag";
                                    keyValuePair.Value = tagadmin.Trim();
                                    this.tKeyValuePairs.Add(keyValuePair);
                                }
                                else
                                {
                                    T_KeyValuePair keyValuePair = new T_KeyValuePair();
                                    keyValuePair.Key = "NcentralTag";
                                    keyValuePair.Value = tagadmin.Trim();
                                    this.tKeyValuePairs.Insert(0, keyValuePair);
                                }

                                logger.DebugFormat("adding Asset Tag to Key Value pairs count is [{0}] ", this.tKeyValuePairs.Count);
                            }
                        }

                        catch (Exception ex)
                        {
                            // Disposes the connection if the failure came before the normal
                            // dispose above.
                            if (notWMIRemoteConnection != null)
                            {
                                notWMIRemoteConnection.Dispose();
                                notWMIRemoteConnection = null;
                            }
                            logger.DebugFormat("Exception during copy from shared admin  {0} ", ex);

                        }
                }
            }
            catch (ThreadAbortException ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: ThreadAbortException {1}", this.m_ScanIP, ex);
                }
                Thread.ResetAbort();
                this.tCims = new List<T_CimData>();
                this.StopScanner();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: Exception ({1})", this.m_ScanIP, ex.ToString());
                }
                // Forces the handler below to report "nok".
                scanSucceeded = false;
            }
            // Reached from every path inside Scan except an exception thrown by
            // RunDiscoveryPrecheck, and it passes the device address with "ok" or "nok".
            if (this.scanCompleteHandler != null)
            {
                NAAssetScannerCompleteEventArgs e = new NAAssetScannerCompleteEventArgs(this.m_ipaddr, scanSucceeded ? "ok" : "nok");
                this.scanCompleteHandler.Invoke(this, e);
            }
            // The timer is disposed only after the handler has run; a failure here logs just the
            // message and does not change the result.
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
                        logger.ErrorFormat("{0} Scan: Exception Caught calling dispose on m_Timer: ({1})", this.m_ScanIP, ex.Message);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// SNMP-only scan that returns its own success. It does not invoke scanCompleteHandler or
        /// dispose m_Timer. Its populate steps are fixed direct calls rather than the reflected
        /// list used by Scan.
        /// </summary>
        public bool ScanSNMP()
        {
            bool scanSucceeded = false;
            try
            {
                this.m_start = DateTime.Now;
                // TrySNMP reports its outcome through snmpStatus, which is read next; nothing is
                // populated unless that status is Succeeded.
                this.TrySNMP();
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("SNMP scan for IP: {0} Status:  {1}", this.m_ScanIP, this.snmpStatus.ToString());
                }

                if (NAScanEngineStatus.Succeeded == this.snmpStatus)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan started populating result", this.m_ScanIP);
                    }
                    // Set before the populate calls, so any exception they throw is caught below
                    // and turns the result back to false.
                    scanSucceeded = true;
                    this.tCims = new List<T_CimData>();
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPApplication isn't supported", this.m_ScanIP);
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

                    List<Dictionary<string, string>> alNACs = new List<Dictionary<string, string>>();
                    List<Dictionary<string, string>> alNetAdapters = new List<Dictionary<string, string>>();

                    // PopulateSNMPNetwork fills both lists through ref. CompletePopulateNetwork
                    // runs only when it returns true, so a false result adds no network data.
                    if (this.PopulateSNMPNetwork(ref alNACs, ref alNetAdapters))
                    {
                        this.CompletePopulateNetwork(alNACs, alNetAdapters);
                    }

                    Dictionary<string, string> computerData = new Dictionary<string, string>();
                    
                    // PopulateSNMPComputer fills computerData, which is then added to tCims as a
                    // "ComputerSystem" table using the field and key lists from
                    // ComputerSystemKeys, after all other SNMP data.
                    this.PopulateSNMPComputer(ref computerData);
                    CimHelper.AddCimDataTable(this.tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computerData);

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} Scan finished populating result", this.m_ScanIP);
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: ThreadAbortException {1}", this.m_ScanIP, ex);
                }
                Thread.ResetAbort();
                this.tCims = new List<T_CimData>();
                this.StopScanner();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} Scan: Exception ({1})", this.m_ScanIP, ex.ToString());
                }
                scanSucceeded = false;
            }

            return scanSucceeded;
        }

        /// <summary>
        /// Runs first in Scan's reflected list and is found even though it is private. It may mark
        /// the device as an ESX host and turn off m_isSnmpEnabled before the other populate steps
        /// run.
        /// </summary>
        private void DetectVmWare()
        {
            bool disableSnmpForVMware = false;
            // If reading DisableSNMPForVMware throws, the failure is logged at debug level and the
            // check is treated as off, so no VMware probe is made.
            try
            {
                if (dradaria.agent.framework.DiscoveryConfig.Instance.DisableSNMPForVMware)
                {
                    disableSnmpForVMware = true;
                }
            }
            catch (Exception ex)
            {

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Config for DiscoveryConfig.Instance.DisableSNMPForVMware was not available. Agent was not upgrated.", ex.Message);
                }
            }

            try
            {
                if (disableSnmpForVMware)
                {
                    // A null result from IsVMwareEnabled means no VMware credentials, so the probe
                    // is skipped and both flags stay as they are.
                    VMwareCredentals creds = this.IsVMwareEnabled();
                    if (creds != null)
                    {
                        NAVMwareProbe vmWareProbe = new NAVMwareProbe(this.m_ipaddr.ToString(), creds);
                        // A host counts as ESX only when the probe reports VMware and IsVCenter is
                        // false, so a vCenter address keeps SNMP enabled.
                        if (vmWareProbe.IsVmware() && !vmWareProbe.IsVCenter)
                        {
                            this.isEsx = true;
                            this.m_isSnmpEnabled = false;
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat(" ** NOTE ** Setting SNMP to false for IP: {0} because this device is ESX box.", this.m_ScanIP);
                            }
                        }
                    }
                }
                else if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" ** NOTE ** SNMP for VMware is enabled as per discovery config.");
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR Failed to check if box is ESX for IP: {0} Error: {1} ", this.m_ScanIP, ex.Message);
                }
            }
        }
    }
}
