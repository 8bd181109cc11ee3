/*
 * Builds the ComputerSystem record for a scanned host and adds it to tCims, which the TCIM
 * property hands out as an array. PopulateComputerSystem tries WMI results first, then a NetBIOS
 * probe, and finally reverse DNS or a remote hostname script; SNMP memory data is added only when
 * WMI was not used. The WMI path also adds a Memory table to tCims and sets the shared fields
 * m_host, SystemEnclosureSerialNumber and SerialNumberHelper. The SNMP and NetBIOS probes run
 * lazily, only when their status field is still Unknown. Separate helpers read one XML element
 * value, choose a tagging UUID from WMI, registry or file candidates, and find a path's parent
 * directory.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml;

using log4net;
using log4net.Config;

using SolarWinds.Net.SNMP;
using System.Management;

using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using System.Diagnostics;

using dradaria.agent.probe;

using System.Collections;
using System.Collections.Generic;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Loads the XML file at fullPath, evaluates the XPath in nodes, and returns through
        /// fileValue the inner text of the child element named node under the first matching node
        /// that has one. fileValue stays empty when the file cannot be loaded, no node matches or
        /// no match has that child, because every exception is caught and only logged.
        /// </summary>
        public void ReadXMLTag(string fullPath, string nodes, string node, out string fileValue)
        {
            // Assigned before the try block so the out parameter is set even when loading throws.
            fileValue = string.Empty;
            logger.DebugFormat("Reading XML file value from  is [{0}]", fullPath);

            try
            {
                XmlDocument doc = new XmlDocument();
                // With a null resolver the loader does not fetch external resources such as DTDs
                // or entities referenced by the document.
                doc.XmlResolver = null;
                doc.Load(fullPath);

                XmlNodeList nodeList = doc.SelectNodes(nodes);
                foreach (XmlNode xmlNode in nodeList)
                {
                    try
                    {
                        // The indexer returns the first child element with that name, or null.
                        // Once one is found the loop breaks, so later matches never replace the
                        // first value.
                        if (xmlNode[node] != null)
                        {
                            fileValue = xmlNode[node].InnerText;
                            logger.DebugFormat("file node: [{0}] value : [{1}]", node, fileValue);
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception excp)
            {
                if (logger != null)
                {
                    // The exception goes to the {0} slot; the path is logged only by the debug
                    // line above.
                    logger.ErrorFormat("Exception During ReadXMLTag from file {0}", excp);
                }
            }
        }

        /// <summary>
        /// Picks the identifier for tagging the machine and reports which stores must be written.
        /// Candidates are checked in the order WMI, registry, file, and a value counts only if it
        /// is exactly 52 characters after trimming. If none qualifies, a new value of that length
        /// is generated. On any exception both flags are false and UUID is empty.
        /// </summary>
        private void CheckTagRequired(string wmiValue, out Boolean tagWMI, string regValue, out Boolean tagReg, string fileValue, out string UUID)
        {
            tagWMI = false;
            tagReg = false;
            UUID = "";
            try
            {
                // A valid WMI value wins. tagWMI stays false because WMI already holds it, and the
                // registry needs tagging only if it does not hold the same trimmed value.
                if (!string.IsNullOrEmpty(wmiValue) && wmiValue.Trim().Length == 52)
                {
                    wmiValue = wmiValue.Trim();
                    if (logger != null)
                    {
                        logger.DebugFormat("WMI value Found [{0}] Setting the tagging value to WMi value", wmiValue);
                    }
                    UUID = wmiValue;
                    if (logger != null)
                    {
                        logger.DebugFormat("Checking for Registry Value");
                    }
                    // regValue is trimmed before the comparison because wmiValue was trimmed just
                    // above, so padding alone does not force a registry write.
                    if (!string.IsNullOrEmpty(regValue) && string.Equals(regValue.Trim(), wmiValue))
                    {
                        if (logger != null)
                        {
                            logger.DebugFormat("Reg value Found [{0}]", regValue);
                        }
                        if (logger != null)
                        {
                            logger.DebugFormat("WMI and REG values are equal no need for tagging either");
                        }
                    }
                    else
                    {
                        if (logger != null)
                        {
                            logger.DebugFormat("Reg value Found [{0}]", regValue);
                        }
                        tagReg = true;
                        if (logger != null)
                        {
                            logger.DebugFormat("WMI and REG values are not equal Setting reg tag to [{0}]", tagReg);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(regValue) && regValue.Trim().Length == 52)
                {
                    regValue = regValue.Trim();
                    if (logger != null)
                    {
                        logger.DebugFormat("Reg value Found [{0}] Setting the tagging value to WMi value", regValue);
                    }
                    UUID = regValue;
                    tagWMI = true;
                }
                else if (!string.IsNullOrEmpty(fileValue) && fileValue.Trim().Length == 52)
                {
                    fileValue = fileValue.Trim();
                    if (logger != null)
                    {
                        logger.DebugFormat("File value Found Setting the tagging value to File value    [{0}] ", fileValue);
                    }
                    UUID = fileValue;
                    tagReg = true;
                    tagWMI = true;
                }
                else
                {

                    // The generated value has the length the checks above accept: Guid.ToString()
                    // gives 36 characters, then "-" adds 1 and the yyyyMMdd-HHmmss stamp adds 15,
                    // for 52 in total. On the next run a stored tag is therefore recognised and
                    // reused rather than replaced.
                    string UUIDstring = string.Empty;
                    Guid guid = Guid.NewGuid();
                    DateTime today = DateTime.Now;
                    string format = "yyyyMMdd-HHmmss";
                    string timestamp = today.ToString(format);

                    UUIDstring = guid.ToString();
                    UUIDstring += "-" + timestamp;
                    UUID = UUIDstring;
                    if (logger != null)
                    {
                        logger.DebugFormat("No tag value Found Setting the tagging value to a new value [{0}]  ", UUID);
                    }
                    tagReg = true;
                    tagWMI = true;
                }

            }
            catch (Exception ex)
            {
                // Resetting all three outputs means a failure part-way through never leaves a
                // partly chosen result.
                tagWMI = false;
                tagReg = false;
                UUID = "";
                if (logger != null)
                {
                    logger.ErrorFormat("Exception occurred during TagRequied execution ex is {0}", ex);
                }
            }
        }

        /// <summary>
        /// Returns the parent directory of path, or null if the parent cannot be found or an
        /// argument exception was caught. One trailing separator is removed first.
        /// Directory.GetParent treats "C:\data\logs\" as the path to a child of "C:\data\logs" and
        /// returns that folder itself, while "C:\data\logs" gives "C:\data".
        /// </summary>
        public DirectoryInfo GetParent(string path)
        {
            DirectoryInfo di = null;
            try
            {
                if (logger != null)
                {
                    logger.DebugFormat("Get Parent path is" + path);
                }
                string backslash = @"\";
                string slash = @"/";
                // Both separator styles are checked because either one may end a path. Only one
                // trailing character is removed, so a double separator still leaves one.
                if (path.EndsWith(backslash) || path.EndsWith(slash))
                {

                    path = path.Substring(0, path.Length - 1);
                    if (logger != null)
                    {
                        logger.DebugFormat("Removed Last slash from path" + path);
                    }
                }
                // Directory.GetParent returns null for a root path, which is why the log line
                // below checks di.
                di = Directory.GetParent(path);
                if (logger != null && di != null)
                {
                    logger.DebugFormat(di.FullName);
                }
            }
            catch (ArgumentNullException )
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Path is a null reference.");
                }
            }
            catch (ArgumentException )
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Path is an empty string, contains only white spaces, or contains invalid characters.");
                }
            }

            return di;
        }

    /// <summary>
    /// Subscriptions are stored in the scanCompleteHandler delegate field, so whatever raises
    /// completion through that field reaches every handler added here.
    /// </summary>
    public event NAAssetScannerCompleteHandler OnNAAssetScannerComplete
		{
			add { scanCompleteHandler += value; }
			remove { scanCompleteHandler -= value; }
		}
		
		/// <summary>
		/// Gives callers an array built from tCims with ToArray, so adding to or removing from that
		/// array does not change the scanner's collection. Returns null when tCims was never
		/// created.
		/// </summary>
		public T_CimData[] TCIM
		{
			get
			{
				if (tCims != null)
				{
					return tCims.ToArray();
				}
				else
				{
					return null;
				}
			}
		}
		/// <summary>
		/// Same pattern as TCIM, for the tKeyValuePairs collection.
		/// </summary>
		public T_KeyValuePair[] TKeyValuePairs
		{
			get
			{
				if (tKeyValuePairs != null)
				{
					return tKeyValuePairs.ToArray();
				}
				else
				{
					return null;
				}
			}
		}
 

        #region Prepare Data

        /// <summary>
        /// Builds the ComputerSystem data dictionary through a chain of fallbacks and adds it to
        /// tCims as one table. For ESX hosts, isEsx makes both conditions true before WMI or
        /// NetBIOS is tried, so those probes are skipped and the name comes from DNS.
        /// </summary>
        private void PopulateComputerSystem()
        {
            if (logger.IsDebugEnabled)
                logger.DebugFormat("{0} PrepareData: Computer System", m_ScanIP);
            // Adds a marker to the running m_history trace of which preparation steps ran.
            m_history += "data_computer ";

            Dictionary<string, string> computerData = new Dictionary<string, string>();

            // A false result from PopulateWMIComputerResult also covers a WMI scan that did not
            // succeed, so the NetBIOS fallback runs in that case too.
            if (isEsx || !PopulateWMIComputerResult(ref computerData))
            {
                // Reached when WMI gave nothing; DNS resolution is the last resort if NetBIOS also
                // fails or reports "localhost".
                if (isEsx || !PopulateNetBiosComputer(ref computerData))
                {
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} PrepareData: default ResolveIP", m_ScanIP);

                    bool failedResolution = false;
                    // ResolveIP signals failure through the ref flag instead of an exception, so
                    // fqHostName is still used as a fallback name below.
                    string fqHostName = ResolveIP(m_ipaddr, ref failedResolution);
                    string tempWindowsDomain = "";
                    string hostName = "";

                    //this is how we determine if the resolution succeeded or not
                    if (!failedResolution)
                    {
                        // fqdn is set only when reverse lookup succeeded.
                        fqdn = fqHostName;

                        //hostname is the first piece of the fq host name
                        int i = fqHostName.IndexOf('.');
                        // Example: "pc01.sales.local" gives hostName "pc01" and domain
                        // "sales.local", while "pc01" gives hostName "pc01" and no domain.
                        if (-1 == i)
                        {
                            hostName = fqHostName;

                            //there was no "." in the result, don't set the domain
                        }
                        else
                        {
                            hostName = fqHostName.Substring(0, i);

                            //set the domain name as everything after the 1st "."
                            tempWindowsDomain = fqHostName.Substring(i + 1);
                        }
                    }
                    else   //reverse lookup failed, run the hostname discovery script
                    {
                        // The script runs on the target with the agent's configured credentials
                        // and, on success, is read for a "Hostname" entry in discoveryResult.
                        Dictionary<string, string> discoveryResult = new Dictionary<string, string>();
                        if(RemoteExecutionWrapper.ExecuteHostnameDiscoveryScript(discoveryResult, m_ipaddr.ToString(), CredentialsConfig.Instance.AgentUserName, CredentialsConfig.Instance.AgentPassword, logger))
                        {
                            if(logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Retrieved hostname from discovery script: {0}", discoveryResult["Hostname"]);
                            }

                            hostName = discoveryResult["Hostname"];
                        }
                        else
                        {
                            //unable to retrieve the hostname, use the resolver's result so as to not leave it blank
                            hostName = fqHostName;
                        }
                    }

                    // Domain is added only when DNS produced a dotted name, so the script path
                    // never sets it.
                    if (!string.IsNullOrEmpty(tempWindowsDomain))
                    {
                        CimHelper.AddDataValue(computerData, "Domain", tempWindowsDomain);
                    }

                    CimHelper.AddDataValue(computerData, "NetbiosName", hostName);

                    // m_host is updated on every path that finds a name, so later steps can use
                    // the resolved name.
                    m_host = hostName;
                }
                // SNMP is queried only when WMI was not used, and its return value is ignored, so
                // a failed SNMP probe still lets the table be added.
                PopulateSNMPComputer(ref computerData);
            }

            // The table is added even when no source produced any values, so an empty dictionary
            // still becomes a ComputerSystem entry.
            CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computerData);  
        }

        /// <summary>
        /// Adds TotalPhysicalMemory from the SNMP RAM query as unit size times unit count, for
        /// example 4096 * 262144 = 1073741824. Returns true whenever SNMP succeeded, even if there
        /// was no RAM result or no row parsed. Returns false on failure or exception.
        /// </summary>
        private bool PopulateSNMPComputer(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: PopulateSNMPComputer started", m_ScanIP);
                // The probe runs at most once per scan: TrySNMP is expected to change snmpStatus
                // from Unknown, and later calls reuse snmpResults.
                if (NAScanEngineStatus.Unknown == snmpStatus)
                    TrySNMP();

                if (NAScanEngineStatus.Succeeded == snmpStatus)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.RAM))
                    {
                        System.Collections.ArrayList recordSet = snmpResults[NASnmpProbe.SNMPQueries.RAM];
                        foreach (Dictionary<string, string> row in recordSet)
                        {
                            long ram_memory_unit = 0;
                            long ram_memory_unit_count = 0;
                            // A row is skipped unless both fields parse as 64-bit integers.
                            if (Int64.TryParse(row[NASnmpProbe.RamUnit], out ram_memory_unit) && Int64.TryParse(row[NASnmpProbe.RamUnitCount], out ram_memory_unit_count))
                            {
                                // The product is not checked for overflow, so very large counts
                                // wrap silently in the default unchecked context.
                                long ram_memory_size = ram_memory_unit * ram_memory_unit_count;
                                CimHelper.AddDataValue(theComputerData, "TotalPhysicalMemory", ram_memory_size.ToString());
                            }
                        }
                    }

                    return true;
                }                
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPComputer Exception: {1}",m_ScanIP, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Takes NetbiosName and Domain from the NetBIOS probe, which runs on first use. Returns
        /// true only when a non-empty name other than "localhost" was found. A name of "localhost"
        /// in any case returns false, so the caller moves on to DNS.
        /// </summary>
        private bool PopulateNetBiosComputer(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: PopulateNetBiosComputer started", m_ScanIP);

                if (NAScanEngineStatus.Unknown == m_NetBIOS)
                    TryNetBios();

                if (NAScanEngineStatus.Succeeded == m_NetBIOS)
                {
                    if (nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.Name) && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Name]))
                    {
                        // The name is lowercased before comparing, so "LOCALHOST" and "LocalHost"
                        // are rejected too.
                        if(string.Compare("localhost", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Name].ToLower()) != 0)
                        {
                            CimHelper.AddDataValue(theComputerData, "NetbiosName", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Name]);
                            m_host = nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Name];
                            // Domain is optional; the name alone is enough to return true.
                            if (nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.Domain) && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Domain]))
                            {
                                CimHelper.AddDataValue(theComputerData, "Domain", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.Domain]);

                            }

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} Prepare Data: PopulateNetBiosComputer Exception:{1}",m_ScanIP, ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Looks up key and returns its value, or an empty string when the lookup throws, for
        /// example when the key is missing. The error is logged, not rethrown.
        /// </summary>
        private string GetValue(Dictionary<string, string> dict, string key)
        {
            string value = string.Empty;
            try
            {
                value = dict[key];
                return value;
            }
            catch (Exception ex)
            {
                if ( logger.IsErrorEnabled )
                    logger.ErrorFormat( "GetValue: exception caught getting value using key:{0} error:{1}", key, ex.Message );
            }

            return value;
        }

        /// <summary>
        /// Fills the computer data from the stored WMI query results and returns true if
        /// Win32_ComputerSystem produced usable rows. It also adds a Memory table to tCims, sets
        /// m_host, and records the serial number in SystemEnclosureSerialNumber and
        /// SerialNumberHelper. A false result makes the caller fall back to NetBIOS, even though
        /// some values may already be in theComputerData.
        /// </summary>
        private bool PopulateWMIComputerResult(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: PopulateWMIComputerResult started", m_ScanIP);

                if (NAScanEngineStatus.Succeeded == wmiScanStatus)
                {
                    System.Collections.ArrayList recordSet;

                    // WMI_QUERIES.WQL_Win32_SystemEnclosure
                    recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure];
                    // Each enclosure row overwrites ChassisType and the serial number, so with
                    // several rows the last one wins.
                    if (recordSet != null && recordSet.Count > 0)
                    {
                        foreach (NAProbeResults<string, string> row in recordSet)
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_SystemEnclosure({1})", m_ScanIP, recordSet.Count);

                            CimHelper.AddDataValue(theComputerData, "ChassisType", GetChassisName(row["ChassisTypes"]));
                            SystemEnclosureSerialNumber = GetValue(row, "SerialNumber");

                            // These placeholder serials are compared without regard to case and
                            // cleared, so the Win32_ComputerSystemProduct step below uses
                            // IdentifyingNumber instead.
                            if (string.Compare(SystemEnclosureSerialNumber, "unknown", true) == 0|| string.Compare(SystemEnclosureSerialNumber, "None", true) == 0 || string.Compare(SystemEnclosureSerialNumber, "Default string", true) == 0)
                            {
                                SystemEnclosureSerialNumber = string.Empty;
                            }
                        }
                    }                        

                    // WMI_QUERIES.WQL_Win32_ComputerSystem
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem))
                    {
                        // Without this query's rows the method returns false through the else
                        // branches further down, even if enclosure data was already added.
                        recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem];
                        if (recordSet != null && recordSet.Count != 0)
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem({1})", m_ScanIP, recordSet.Count);

                            foreach (NAProbeResults<string, string> row in recordSet)
                            {
                                try
                                {
                                    // A missing column throws here, and the method then returns
                                    // false at once, so memory, SKU and product data are never
                                    // gathered for that host.
                                    CimHelper.AddDataValue(theComputerData, "Domain", row["Domain"]);
                                    CimHelper.AddDataValue(theComputerData, "Manufacturer", row["Manufacturer"]);
                                    CimHelper.AddDataValue(theComputerData, "Model", row["Model"]);
                                    CimHelper.AddDataValue(theComputerData, "NetbiosName", row["Name"]);
                                    CimHelper.AddDataValue(theComputerData, "SystemType", row["SystemType"]);

                                    m_host = row["Name"];
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsDebugEnabled)
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_ComputerSystem, Exception: {1}", m_ScanIP, ex.ToString());
                                    return false;
                                }
                            }

                            ulong TotalMemory = 0;
                            string row_capacity = "";
                            ulong capacity = 0;
                            int populated_slots = 0;
                            // Win32_PhysicalMemory2 is preferred; the plain query is used only
                            // when it is absent. The two branches build rows the same way, except
                            // that only this one falls back to SMBIOSMemoryType when MemoryType
                            // maps to "Unknown".
                            if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory2))
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory2", m_ScanIP);

                                recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory2];
                                if (recordSet != null && recordSet.Count > 0)
                                {
                                    List<Dictionary<string, string>> memoryDevices = new List<Dictionary<string, string>>();

                                    foreach (NAProbeResults<string, string> row in recordSet)
                                    {
                                        // row_capacity is read outside the try, so a missing
                                        // Capacity column throws past the per-row handler to the
                                        // method's outer catch.
                                        row_capacity = row["Capacity"];
                                        if ( string.IsNullOrEmpty( row_capacity ))
                                        {
                                            // An empty capacity becomes null so the Capacity field
                                            // gets null instead of "".
                                            row_capacity = null;
                                        }

                                        try
                                        {
                                            Dictionary<string, string> dict = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(dict, "Location", row["DeviceLocator"]);
                                            CimHelper.AddDataValue(dict, "PartNumber", row["PartNumber"]);
                                            CimHelper.AddDataValue(dict, "SerialNumber", row["SerialNumber"]);
                                            string mem_type = GetMemoryType(row["MemoryType"]);
                                            if (String.Compare(mem_type, "Unknown", true) == 0)
                                            {
                                                if (logger.IsDebugEnabled)
                                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory: MemoryType unknown. Trying SMBIOSMemoryType", m_ScanIP);
                                                if (row.ContainsKey("SMBIOSMemoryType"))
                                                {
                                                    mem_type = GetMemoryType(row["SMBIOSMemoryType"]);
                                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory: SMBIOSMemoryType:{0}", mem_type);
                                                }
                                            }
                                            CimHelper.AddDataValue(dict, "Type", mem_type);
                                            CimHelper.AddDataValue(dict, "Manufacturer", row["Manufacturer"]);
                                            CimHelper.AddDataValue(dict, "Capacity", row_capacity);
                                            string row_speed = row["Speed"];
                                            if (string.IsNullOrEmpty(row_speed))
                                            {
                                                row_speed = null;
                                            }
                                            CimHelper.AddDataValue(dict, "Speed", row_speed);
                                            memoryDevices.Add(dict);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (logger.IsErrorEnabled)
                                                logger.ErrorFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory2: Exception {1}", m_ScanIP, ex.ToString());
                                        }

                                        // Only parseable capacities are summed. For example, two
                                        // modules of "8589934592" give a TotalMemory of
                                        // 17179869184, while an empty or non-numeric entry adds
                                        // nothing.
                                        if(false == string.IsNullOrEmpty(row_capacity) && ulong.TryParse(row_capacity, out capacity))
                                        {
                                            TotalMemory += capacity;
                                        }
                                    }

                                    // The Memory table gets one row per module that was built
                                    // without error.
                                    CimHelper.AddCimDataTable(tCims, "Memory", RAMKeys.FIELDS, RAMKeys.KEYS,
                                                memoryDevices.ToArray(), false);

                                    // The slot count is the number of records returned, including
                                    // rows whose dictionary failed to build.
                                    populated_slots = recordSet.Count;
                                }
                            }
                            else if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory))
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory", m_ScanIP);

                                recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory];
                                if (recordSet != null && recordSet.Count > 0)
                                {
                                    List<Dictionary<string, string>> memoryDevices = new List<Dictionary<string, string>>();

                                    foreach (NAProbeResults<string, string> row in recordSet)
                                    {
                                        row_capacity = row["Capacity"];
                                        if (string.IsNullOrEmpty(row_capacity))
                                        {
                                            row_capacity = null;
                                        }

                                        try
                                        {                                            
                                            Dictionary<string, string> dict = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(dict, "Location", row["DeviceLocator"]);
                                            CimHelper.AddDataValue(dict, "PartNumber", row["PartNumber"]);
                                            CimHelper.AddDataValue(dict, "SerialNumber", row["SerialNumber"]);
                                            CimHelper.AddDataValue(dict, "Type", GetMemoryType(row["MemoryType"]));
                                            CimHelper.AddDataValue(dict, "Manufacturer", row["Manufacturer"]);
                                            CimHelper.AddDataValue(dict, "Capacity", row_capacity);
                                            string row_speed = row["Speed"];
                                            if (string.IsNullOrEmpty(row_speed))
                                            {
                                                row_speed = null;
                                            }
                                            CimHelper.AddDataValue(dict, "Speed", row_speed);
                                            memoryDevices.Add(dict);
                                        }
                                        catch (Exception ex)
                                        {
                                            if (logger.IsErrorEnabled)
                                                logger.ErrorFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory: Exception {1}", m_ScanIP, ex.ToString());
                                        }

                                        // Same summing rule as in the PhysicalMemory2 branch.
                                        if (false == string.IsNullOrEmpty(row_capacity) && ulong.TryParse(row_capacity, out capacity))
                                        {
                                            TotalMemory += capacity;
                                        }
                                    }

                                    CimHelper.AddCimDataTable(tCims, "Memory", RAMKeys.FIELDS, RAMKeys.KEYS,
                                                memoryDevices.ToArray(), false);

                                    populated_slots = recordSet.Count;
                                }
                            }
                            else
                            {
                                if (logger.IsDebugEnabled)
                                    logger.Debug("no WQL_Win32_PhysicalMemory found");
                            }

                            // If neither memory query returned rows, TotalMemory stays 0, so
                            // TotalPhysicalMemory is written as "0" rather than left out.
                            if(logger.IsDebugEnabled)
                                logger.DebugFormat("{0} TotalPhysicalMemory:{1}", m_ScanIP, TotalMemory.ToString ("g"));

                            CimHelper.AddDataValue(theComputerData, "TotalPhysicalMemory", TotalMemory.ToString("g"));

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PopulatedMemory_Slots:{1}", m_ScanIP, populated_slots.ToString("g"));

                            CimHelper.AddDataValue(theComputerData, "PopulatedMemory_Slots", populated_slots.ToString("g"));

                            // This key is read without a ContainsKey check. Slots are summed
                            // across all memory arrays, so arrays reporting "4" and "2" give 6;
                            // empty or non-numeric counts add nothing.
                            recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray];
                            uint totalMemory_Slots = 0;
                            uint memory_slots = 0;
                            foreach (NAProbeResults<string, string> row in recordSet)
                            {
                                string value = row["MemoryDevices"];
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemoryArray({1})", m_ScanIP, recordSet.Count);

                                if (!string.IsNullOrEmpty(value) && uint.TryParse(value, out memory_slots))
                                {
                                    totalMemory_Slots += memory_slots;
                                }
                            }
                            CimHelper.AddDataValue(theComputerData, "TotalMemory_Slots", totalMemory_Slots.ToString("g"));
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: TotalMemory_Slots = {1})", m_ScanIP, totalMemory_Slots.ToString("g"));
                    
                    // The product number comes from SystemSKU. It has its own handlers, so a
                    // failure here is only logged and does not affect the method's result.
                    try
                    {                              
                        if (logger != null)
                        {
                            logger.DebugFormat("{0} PrepareData:Executing  PopulateProductNumber )", m_ScanIP);
                        }                            
                        if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_MS_SystemInfomration))
                        {
                            recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_MS_SystemInfomration];
                            if (recordSet != null)
                            {
                                if (logger != null)
                                {
                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_MS_SystemInfomration({1})", m_ScanIP, recordSet.Count);
                                }
                                foreach (NAProbeResults<string, string> row in recordSet)
                                {
                                    try
                                    {
                                        // A missing SystemSKU column throws into the per-row
                                        // catch, so only that row is skipped.
                                        if (!String.IsNullOrEmpty(row["SystemSKU"]))
                                        {
                                        logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration,SystemSKU added", m_ScanIP);
                                            CimHelper.AddDataValue(theComputerData, "productnumber", row["SystemSKU"]);
                                        }
                                        else
                                        {
                                            if (logger != null)
                                            {
                                                logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration,SystemSKU null/empty", m_ScanIP);
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        if (logger != null)
                                        {
                                            logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration, Exception: {1}", m_ScanIP, ex.ToString());
                                        }
                                    }
                                }                                    
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration, General Exception: {1}", m_ScanIP, ex.ToString());
                        }
                    }} else
                            {
                                // An empty Win32_ComputerSystem result is treated as a WMI
                                // failure, so the caller tries NetBIOS.
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: record is null", m_ScanIP);
                                return false;
                            }
                        }
                        else
                        {
                            // Also a failure: the WMI scan succeeded but returned no entry for
                            // this query.
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: No record for computer system", m_ScanIP);
                            return false;
                        }
                        
                    // WMI_QUERIES.WQL_Win32_ComputerSystemProduct
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct))
                    {
                        // Product data is optional; without this query the method still returns
                        // true, just with no SerialNumber or UUID.
                        recordSet = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct];
                        if (recordSet != null)
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct({1})", m_ScanIP, recordSet.Count);

                            foreach (NAProbeResults<string, string> row in recordSet)
                            {
                                try
                                {
                                    // A usable enclosure serial, one not cleared as a placeholder
                                    // above, is preferred over the product's IdentifyingNumber.
                                    // Either way the chosen value is also stored in
                                    // SerialNumberHelper for later steps.
                                    if (SystemEnclosureSerialNumber != string.Empty)
                                    {
                                        if (logger.IsDebugEnabled)
                                            logger.DebugFormat("PopulateWMIComputerResult: enclosureSerialNumber:{0} IdentifyingNumber:{1}", SystemEnclosureSerialNumber, FilterAscii(row["IdentifyingNumber"]));
                                        CimHelper.AddDataValue(theComputerData, "SerialNumber", SystemEnclosureSerialNumber);
                                        SerialNumberHelper = SystemEnclosureSerialNumber;
                                    }
                                    else
                                    {
                                        // FilterAscii is applied both to the stored field and to
                                        // SerialNumberHelper, so the two get the same filtered
                                        // value.
                                        CimHelper.AddDataValue(theComputerData, "SerialNumber", FilterAscii(row["IdentifyingNumber"]));
                                        SerialNumberHelper = FilterAscii(row["IdentifyingNumber"]);
                                    }

                                    if (!string.IsNullOrEmpty(row["UUID"]))
                                    {
                                        // The UUID is passed through CimHelper.reorderVMwareUUID
                                        // before it is stored, and an empty UUID is left out.
                                        CimHelper.AddDataValue(theComputerData, "UUID", CimHelper.reorderVMwareUUID(row["UUID"]));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsDebugEnabled)
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_ComputerSystemProduct, Exception: {1}", m_ScanIP, ex.ToString());
                                }
                            }
                        }
                    }

                    // Reaching here means Win32_ComputerSystem rows were processed; missing
                    // memory, SKU or product data does not change the result.
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception that gets here, such as a missing result key, makes the method
                // return false, so the caller falls back to NetBIOS.
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData, processing WMI result, Exception: {1}", m_ScanIP, ex.ToString());
            }

            return false;
        }
        #endregion
    }
}
