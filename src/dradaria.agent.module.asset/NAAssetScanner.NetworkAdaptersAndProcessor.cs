/*
 * Turns the probe results already gathered for one scanned host into network adapter, adapter
 * configuration and processor records. The network methods each read one source (WMI, SNMP,
 * NetBIOS or ping) and fill two caller-owned lists, one of adapters and one of configurations,
 * passed by ref. They return true only when they produced data; a caught exception is logged and
 * counts as failure. The SNMP, NetBIOS and ping methods start their probe themselves when its
 * status is still NotStart, while the WMI methods only read results that must already exist.
 * PopulateDefaultNetworkInfo and the processor methods write straight into tCims instead of into
 * lists.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;

using dradaria.agent.framework;
using dradaria.agent.probe;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.module.asset {
    public partial class NAAssetScanner {
        /// <summary>
        /// Builds one adapter dictionary for each Win32_NetworkAdapter record that has both a
        /// Description and a MACAddress, and silently skips the rest. Returns true only if at least
        /// one adapter was added. It returns false when WMI did not succeed, the query result is
        /// missing or null, no record qualified, or an exception reached the outer catch. The list
        /// is cleared only after a non-null record list is found, so on those early exits the
        /// caller's list keeps its previous contents.
        /// </summary>
        private bool PopulateWMINA(ref List<Dictionary<string, string>> alNetAdapters) {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateWMINA started", m_ScanIP);
                }

                // WMI is never started from here: if the WMI scan did not succeed, this method
                // returns false without probing.
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null
                    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter)) {
                    ArrayList wqlNetAdapterRecords = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter];
                    if (wqlNetAdapterRecords != null) {
                        // Clearing makes the WMI adapters replace, rather than add to, whatever
                        // the list already held.
                        alNetAdapters.Clear();
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter({1})", m_ScanIP, wqlNetAdapterRecords.Count);
                        }

                        foreach (NAProbeResults<string, string> wqlNetAdapterRecord in wqlNetAdapterRecords) {
                            try {
                                // Both fields must be non-empty; for example, a record with a MAC
                                // but an empty Description produces no adapter at all.
                                if (!string.IsNullOrEmpty(wqlNetAdapterRecord["Description"])
                                    && !string.IsNullOrEmpty(wqlNetAdapterRecord["MACAddress"])) {
                                    var macDict = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(macDict, "AdapterID", wqlNetAdapterRecord["DeviceID"]);
                                    // The MAC is lowercased, so the stored value has one casing
                                    // however WMI reports it.
                                    CimHelper.AddDataValue(macDict, "MACAddress", wqlNetAdapterRecord["MACAddress"].ToLower());
                                    CimHelper.AddDataValue(macDict, "Description", wqlNetAdapterRecord["Description"]);
                                    // The optional fields sit in their own try, so a failure
                                    // reading Manufacturer or PNPDeviceID loses only those fields;
                                    // the adapter with ID, MAC and Description is still added on
                                    // the line after the catch.
                                    try {
                                        if (!string.IsNullOrEmpty(wqlNetAdapterRecord["Manufacturer"])) {
                                            CimHelper.AddDataValue(macDict, "Manufacturer", wqlNetAdapterRecord["Manufacturer"]);
                                        } else if (logger != null) {
                                            logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter,Manufacturer null/empty", m_ScanIP);
                                        }

                                        if (!string.IsNullOrEmpty(wqlNetAdapterRecord["PNPDeviceID"])) {
                                            CimHelper.AddDataValue(macDict, "PNPDeviceID", wqlNetAdapterRecord["PNPDeviceID"]);
                                        } else if (logger != null) {
                                            logger.DebugFormat("PrepareData, WQL_Win32_NetworkAdapter,PNPDeviceID null/empty");
                                        }
                                    }
                                    catch (Exception ee) {
                                        if (logger != null) {
                                            logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter, Exception: {1}", m_ScanIP, ee.ToString());
                                        }
                                    }

                                    alNetAdapters.Add(macDict);
                                }
                            }
                            catch (Exception e) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }

                        if (alNetAdapters.Count > 0)
                            return true;
                    } else if (logger.IsDebugEnabled) {
                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter: No record for network adapter", m_ScanIP);
                    }
                }
            }
            catch (Exception ew) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData, PopulateWMINA, Exception: {1}", m_ScanIP, ew.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Builds configuration dictionaries from Win32_NetworkAdapterConfiguration records that
        /// have both a MACAddress and a Description. A record with an IPAddress value yields one
        /// dictionary per comma-separated entry left after FilterIPv6; a record without one yields
        /// a single dictionary with no IPAddresses or HostName. The gateway, DHCP and DNS fields
        /// are copied unchanged into every dictionary from the same record. Returns true only when
        /// at least one configuration was added.
        /// </summary>
        private bool PopulateWMINAC(ref List<Dictionary<string, string>> alNACs) {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateWMINAC started", m_ScanIP);
                }

                // As with the adapters, this only reads existing WMI results and never starts a
                // WMI scan.
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null
                    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration)) {
                    ArrayList wqlNetAdapterConfigRecords = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration];
                    if (wqlNetAdapterConfigRecords != null) {
                        alNACs.Clear();
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration({1})", m_ScanIP, wqlNetAdapterConfigRecords.Count);
                        }

                        foreach (NAProbeResults<string, string> wqlNetAdapterConfigRecord in wqlNetAdapterConfigRecords) {
                            try {
                                if (!string.IsNullOrEmpty(wqlNetAdapterConfigRecord["MACAddress"])
                                    && !string.IsNullOrEmpty(wqlNetAdapterConfigRecord["Description"])) {
                                    if (!string.IsNullOrEmpty(wqlNetAdapterConfigRecord["IPAddress"])) {
                                        // Each entry is trimmed before it is stored. For example,
                                        // a filtered value "a, b" gives two dictionaries with
                                        // IPAddresses "a" and "b" that share Description, Gateway
                                        // and MAC. If the filtered string is empty, Split still
                                        // returns one empty entry, so one dictionary with an empty
                                        // address is produced.
                                        string ipaddrs = FilterIPv6(wqlNetAdapterConfigRecord["IPAddress"]);
                                        foreach (string ipaddr in ipaddrs.Split(',')) {
                                            var hostDict = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(hostDict, "Description", wqlNetAdapterConfigRecord["Description"]);
                                            CimHelper.AddDataValue(hostDict, "IPAddresses", ipaddr.Trim());
                                            CimHelper.AddDataValue(hostDict, "Gateway", wqlNetAdapterConfigRecord["DefaultIPGateway"]);
                                            CimHelper.AddDataValue(hostDict, "DHCPServer", wqlNetAdapterConfigRecord["DHCPServer"]);
                                            CimHelper.AddDataValue(hostDict, "DNSServer", wqlNetAdapterConfigRecord["DNSServerSearchOrder"]);
                                            CimHelper.AddDataValue(hostDict, "AdapterType", null);

                                            // ResolveIPs is called once per address. HostName is
                                            // added only when it returns a non-empty name, so an
                                            // unresolved address leaves the key out rather than
                                            // storing an empty value.
                                            string fqdn = ResolveIPs(ipaddr);
                                            if (!string.IsNullOrEmpty(fqdn)) {
                                                CimHelper.AddDataValue(hostDict, "HostName", fqdn);
                                            }

                                            CimHelper.AddDataValue(hostDict, "MACAddress", wqlNetAdapterConfigRecord["MACAddress"].ToLower());

                                            alNACs.Add(hostDict);
                                        }
                                    } else {
                                        // No addresses were reported, so this branch writes the
                                        // record's adapter-level fields only, with no IPAddresses
                                        // and no HostName.
                                        var hostDict = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(hostDict, "Description", wqlNetAdapterConfigRecord["Description"]);
                                        CimHelper.AddDataValue(hostDict, "MACAddress", wqlNetAdapterConfigRecord["MACAddress"].ToLower());
                                        CimHelper.AddDataValue(hostDict, "Gateway", wqlNetAdapterConfigRecord["DefaultIPGateway"]);
                                        CimHelper.AddDataValue(hostDict, "DHCPServer", wqlNetAdapterConfigRecord["DHCPServer"]);
                                        CimHelper.AddDataValue(hostDict, "DNSServer", wqlNetAdapterConfigRecord["DNSServerSearchOrder"]);
                                        CimHelper.AddDataValue(hostDict, "AdapterType", null);

                                        alNACs.Add(hostDict);
                                    }
                                }
                            }
                            catch (Exception e) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapterConfiguration, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }

                        if (alNACs.Count > 0)
                            return true;
                    } else if (logger.IsDebugEnabled) {
                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration: No record for network configuration", m_ScanIP);
                    }
                }
            }
            catch (Exception ee) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("{0} PrepareData, PopulateWMINAC, Exception: {1}", m_ScanIP, ee.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Fills both lists from the SNMP Network query. Each record that completes adds exactly
        /// one adapter and one configuration. A record that throws after its adapter is added, for
        /// example on an unparsable IPAddr, leaves that adapter without a matching configuration.
        /// Returns true only when at least one configuration was added.
        /// </summary>
        private bool PopulateSNMPNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateSNMPNetwork started", m_ScanIP);
                }

                // The SNMP probe is started on demand only when it has never run; a probe that
                // already ran and failed is not retried, and the method then returns false.
                if (NAScanEngineStatus.NotStart == snmpStatus) {
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == snmpStatus
                    && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.Network)) {
                    // Both lists are cleared only once SNMP has succeeded and holds Network
                    // results, so a failed SNMP attempt leaves the caller's lists untouched.
                    alNetAdapters.Clear();
                    alNACs.Clear();
                    var network = snmpResults[NASnmpProbe.SNMPQueries.Network];
                    foreach (Dictionary<string, string> record in network) {
                        try {
                            Dictionary<string, string> netAdapter = new Dictionary<string, string>();
                            CimHelper.AddDataValue(netAdapter, "AdapterID", record["Index"]);

                            // MAC normalisation: a PhyAddr with no ':', '-' or '.' is treated as
                            // unseparated and handed to TryParseMAC. When parsing fails, or when
                            // the value already contains a separator, the lowercased raw value is
                            // stored instead.
                            string phyr = record["PhyAddr"].ToLower();
                            logger.DebugFormat("SNMP MAC address returned NetworkAdapterKeys is [{0}]", phyr);
                            string hexStr = "";
                            if (!phyr.Contains(":") && !phyr.Contains("-") && !phyr.Contains(".")) {
                                if (TryParseMAC(phyr, out hexStr)) {
                                    logger.DebugFormat("SNMP Parses MAC address NetworkAdapterKeys is [{0}]", hexStr);
                                    CimHelper.AddDataValue(netAdapter, "MACAddress", hexStr.ToLower());
                                } else {
                                    CimHelper.AddDataValue(netAdapter, "MACAddress", record["PhyAddr"].ToLower());
                                }
                            } else {
                                CimHelper.AddDataValue(netAdapter, "MACAddress", record["PhyAddr"].ToLower());
                            }
                            CimHelper.AddDataValue(netAdapter, "Description", record["Description"]);
                            alNetAdapters.Add(netAdapter);

                            // The configuration dictionary repeats the same MAC normalisation on
                            // its own rather than reusing the value just stored in netAdapter.
                            Dictionary<string, string> hostdic = new Dictionary<string, string>();
                            CimHelper.AddDataValue(hostdic, "Description", record["Description"]);
                            phyr = record["PhyAddr"].ToLower();
                            logger.DebugFormat("SNMP MAC address returned is [{0}]", phyr);
                            hexStr = "";
                            if (!phyr.Contains(":") && !phyr.Contains("-") && !phyr.Contains(".")) {
                                if (TryParseMAC(phyr, out hexStr)) { 
                                    logger.DebugFormat("SNMP Parses MAC address NetworkAdapterConfigurationKeys  is [{0}]", hexStr);
                                    CimHelper.AddDataValue(hostdic, "MACAddress", hexStr.ToLower());
                                }
                                else {
                                    CimHelper.AddDataValue(hostdic, "MACAddress", record["PhyAddr"].ToLower());
                                }
                            }
                            else {
                                CimHelper.AddDataValue(hostdic, "MACAddress", record["PhyAddr"].ToLower());
                            }
                            CimHelper.AddDataValue(hostdic, "AdapterType", null);
                            // Resolve host name if necessary
                            if (!string.IsNullOrEmpty(record["IPAddr"])) {
                                bool isIP = false;
                                string fqdn = ResolveIP(IPAddress.Parse(record["IPAddr"]), ref isIP);
                                if (!isIP) {
                                    CimHelper.AddDataValue(hostdic, "HostName", fqdn);
                                }
                                CimHelper.AddDataValue(hostdic, "IPAddresses", record["IPAddr"].ToLower().Trim());
                            }

                            alNACs.Add(hostdic);
                        }
                        catch (Exception e) {
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("{0} PrepareData, SNMPQueries.MAC, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }

                    // Success needs at least one configuration; adapters alone do not count.
                    if (alNACs.Count > 0) {
                        return true;
                    }
                }
            }
            catch (Exception ee) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("{0} PrepareData, PopulateSNMPNetwork, Exception: {1}", m_ScanIP, ee.ToString());
                }
            }

            return false;
        }

        private bool PopulateNetbiosNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {

            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started", m_ScanIP);
                }

                // The NetBIOS probe is started on demand only when it has never run; any other
                // non-success status makes the method return false.
                if (NAScanEngineStatus.NotStart == m_NetBIOS) {
                    TryNetBios();
                }

                if (NAScanEngineStatus.Succeeded == m_NetBIOS
                    && nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.MAC)
                    && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.MAC])) {
                    // This may contain over 1 MAC address if it is Virtual IP

                    const char separator = '|';
                    const char separator2 = ' ';
                    char[] separators = { separator, separator2 };
                    byte adapterId = 0;

                    // RemoveEmptyEntries drops the empty pieces between adjacent separators. For
                    // example, "aa|bb cc" and "aa||bb  cc" both give the three entries aa, bb and
                    // cc.
                    string[] allMacs = nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.MAC].Split(separators, StringSplitOptions.RemoveEmptyEntries);

                    bool hasMultipleMACs = false;
                    string realMAC = "";
                    bool thisIsRealMAC = false;

                    // Get the real MAC address, because several may be
                    // reported for a Virtual IP address
                    bool hasRealMAC = GetRealMAC(m_ipaddr, ref realMAC);
                    
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started, hasRealMAC is {1}, RealMAC is {2} ", m_ScanIP, hasRealMAC.ToString(), realMAC);
                    }
                    
                    // Matching mode applies only when a real MAC is known and NetBIOS reported
                    // more than one entry. In every other case each usable entry is treated as the
                    // real one.
                    hasMultipleMACs = hasRealMAC && allMacs.Length > 1;

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("{0} PrepareData: PopulateNetbiosNetwork started, allMacs.Length is {1} ", m_ScanIP, allMacs.Length);
                    }

                    // adapterId advances for every entry, including skipped empty and all-zero
                    // ones, so IDs follow the entry's position. For example,
                    // "00:00:00:00:00:00|aa|bb" produces adapters with IDs 1 and 2.
                    foreach (string mac in allMacs) {
                        if (string.IsNullOrEmpty(mac) || mac.Equals("00:00:00:00:00:00")) {
                            ++adapterId;
                        }
                        else {
                            if (hasMultipleMACs) {
                                thisIsRealMAC = false;
                                // Only the MAC address matching the real one is reported with the scanned IP address
                                if (hasRealMAC && mac.Equals(realMAC)) {
                                    thisIsRealMAC = true;
                                    hasRealMAC = false; // only once ip
                                }
                            }
                            else {
                                // Here every non-empty, non-zero entry is marked real. If
                                // GetRealMAC found nothing, realMAC takes this entry's value, so
                                // each such entry stores its own MAC and the scanned IP. If
                                // GetRealMAC did succeed with a single entry, the MAC from
                                // GetRealMAC is stored in place of the NetBIOS value.
                                thisIsRealMAC = true;
                                if (!hasRealMAC) {
                                    realMAC = mac;
                                }
                            }

                            Dictionary<string, string> netAdapter = new Dictionary<string, string>();
                            CimHelper.AddDataValue(netAdapter, "AdapterID", adapterId.ToString());
                            CimHelper.AddDataValue(netAdapter, "MACAddress", thisIsRealMAC ? realMAC.ToLower() : mac.ToLower());
                            CimHelper.AddDataValue(netAdapter, "Description", "Unknown");
                            alNetAdapters.Add(netAdapter);

                            Dictionary<string, string> adapterConfig = new Dictionary<string, string>();
                            CimHelper.AddDataValue(adapterConfig, "Description", "Unknown");
                            bool isIP = false;

                            if (thisIsRealMAC) {
                                // HostName is stored as ResolveIP returns it, whatever isIP ends
                                // up as, unlike the SNMP path, which checks it.
                                CimHelper.AddDataValue(adapterConfig, "HostName", ResolveIP(m_ipaddr, ref isIP));

                                // The scanned IP is trimmed only when it is non-null, so a null
                                // m_ScanIP is passed through as null.
                                CimHelper.AddDataValue(adapterConfig, "IPAddresses", (m_ScanIP == null ? m_ScanIP : m_ScanIP.Trim()));
                            }
                            else {
                                CimHelper.AddDataValue(adapterConfig, "IPAddresses", "0.0.0.0");
                            }

                            CimHelper.AddDataValue(adapterConfig, "MACAddress", thisIsRealMAC ? realMAC.ToLower() : mac.ToLower());
                            alNACs.Add(adapterConfig);

                            ++adapterId;
                        }
                    }

                    if (alNACs.Count > 0) {
                        return true;
                    }
                }
            }
            catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateNetbiosNetwork Exception {1}", m_ScanIP, e.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one adapter and one configuration for each ping NetConfig record, with adapter
        /// IDs counting up from 0 in record order, and appends them without clearing either list.
        /// The adapter keeps the MAC exactly as reported, while the configuration stores it
        /// lowercased. There is no per-record catch: an exception in any record, such as a null MAC
        /// reaching ToLower, ends the loop and makes the method return false. Entries already
        /// appended, including that record's adapter, stay in the lists.
        /// </summary>
        private bool PopulatePingNetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters) {
            try {
                string lastIPAddress = null;
                string macAddress = null;
                int adapterId = 0;

                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} PrepareData: PopulatePingNetwork started", m_ScanIP);
                }

                // The ping probe is started on demand only when it has never run.
                if (NAScanEngineStatus.NotStart == m_Ping) {
                    TryPing();
                }

                if (NAScanEngineStatus.Succeeded == m_Ping && pingResults != null
                    && pingResults.ContainsKey(NAPingProbe.PING_QUERIES.NetConfig)) {
                    var configRecords = pingResults[NAPingProbe.PING_QUERIES.NetConfig];

                    if (configRecords != null) {
                        foreach(var configRecord in configRecords) {
                            // lastIPAddress is overwritten on every record, so it always holds the
                            // current record's address and is not carried over from earlier
                            // records.
                            lastIPAddress = configRecord[NAPingProbe.PING_ATTRIBUTES.IPAddress];
                            macAddress = configRecord[NAPingProbe.PING_ATTRIBUTES.MACAddress];

                            Dictionary<string, string> netadapter = new Dictionary<string, string>();
                            CimHelper.AddDataValue(netadapter, "AdapterID", adapterId.ToString());
                            CimHelper.AddDataValue(netadapter, "MACAddress", macAddress);
                            CimHelper.AddDataValue(netadapter, "Description", "Unknown");
                            alNetAdapters.Add(netadapter);

                            Dictionary<string, string> adapterConfig = new Dictionary<string, string>();
                            CimHelper.AddDataValue(adapterConfig, "Description", "Unknown");
                            CimHelper.AddDataValue(adapterConfig, "MACAddress", macAddress.ToLower());
                            // The resolved name is stored even when it is empty, unlike
                            // PopulateWMINAC, which leaves HostName out in that case.
                            string fqdn = ResolveIPs(lastIPAddress);
                            CimHelper.AddDataValue(adapterConfig, "HostName", fqdn);
                            CimHelper.AddDataValue(adapterConfig, "IPAddresses", lastIPAddress == null ? lastIPAddress : lastIPAddress.Trim());
                            alNACs.Add(adapterConfig);
                            adapterId++;
                        }

                        if (alNACs.Count > 0) {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePingNetwork Exception {1}", m_ScanIP, e.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Writes one placeholder adapter and one placeholder configuration straight into tCims.
        /// Both use "unknown" for the MAC and description, and the adapter ID is "0". The
        /// configuration still carries the scanned IP and the host name that ResolveIP returns for
        /// m_ipaddr. It reports nothing back and does not touch the adapter or configuration lists.
        /// </summary>
        private void PopulateDefaultNetworkInfo() {
            Dictionary<string, string> netAdapter = new Dictionary<string, string>();
            CimHelper.AddDataValue(netAdapter, "AdapterID", "0");
            CimHelper.AddDataValue(netAdapter, "MACAddress", "unknown");
            CimHelper.AddDataValue(netAdapter, "Description", "unknown");
            CimHelper.AddCimDataTable(tCims, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, netAdapter);

            Dictionary<string, string> adapterConfig = new Dictionary<string, string>();
            CimHelper.AddDataValue(adapterConfig, "Description", "unknown");
            CimHelper.AddDataValue(adapterConfig, "MACAddress", "unknown");

            bool isIP = false;
            CimHelper.AddDataValue(adapterConfig, "HostName", ResolveIP(m_ipaddr, ref isIP));
            CimHelper.AddDataValue(adapterConfig, "IPAddresses", (m_ScanIP == null ? m_ScanIP : m_ScanIP.Trim()));

            CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, adapterConfig);
        }

        /// <summary>
        /// Records "data_cpu " in m_history, then tries WMI first. SNMP is consulted only when WMI
        /// produced no processor rows. The SNMP result is ignored, so when both fail, no Processor
        /// table is added by these methods.
        /// </summary>
        private void PopulateProcessor() {
            if (logger.IsDebugEnabled) {
                logger.DebugFormat( "{0} PrepareData: Processor", m_ScanIP);
            }

            m_history += "data_cpu ";
            if (PopulateWMIProcessor()) {
                return;
            }

            PopulateSNMPProcessor();
        }

        /// <summary>
        /// Turns each Win32_Processor record into a processor row and writes all rows to tCims as
        /// one "Processor" table. Returns true only when at least one row was built. As with the
        /// network methods, WMI results are only read and never fetched here.
        /// </summary>
        private bool PopulateWMIProcessor() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIProcessor", m_ScanIP);
                }

                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null
                    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Processor)) {

                    ArrayList processors = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Processor];
                    if (processors != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Processor({1})", m_ScanIP, processors.Count);
                        }

                        List<Dictionary<string, string>> processorDataList = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> record in processors) {
                            try {
                                Dictionary<string, string> processorData = new Dictionary<string, string>();

                                // ProcessorID joins ProcessorId and SocketDesignation with '-'
                                // when a socket is given. For example, ProcessorId "P" with socket
                                // "S1" gives "P-S1", and with no socket it gives just "P". Two
                                // records with the same ProcessorId on different sockets therefore
                                // get different IDs.
                                string strProID = null;
                                if (!string.IsNullOrEmpty(record["SocketDesignation"])) {
                                    strProID = record["ProcessorId"] + "-" + record["SocketDesignation"];
                                }
                                else {
                                    strProID = record["ProcessorId"];
                                }

                                CimHelper.AddDataValue(processorData, "CPUID", record["DeviceID"]);
                                CimHelper.AddDataValue(processorData, "MaxClockSpeed", RoundNumber(record["MaxClockSpeed"], 10));
                                // An empty or missing Description falls back to "Other", while
                                // Name is copied as given.
                                CimHelper.AddDataValue(processorData, "Description", string.IsNullOrEmpty(record["Description"]) ? "Other" : record["Description"]);
                                CimHelper.AddDataValue(processorData, "Name", record["Name"]);
                                CimHelper.AddDataValue(processorData, "ProcessorID", strProID);
                                CimHelper.AddDataValue(processorData, "NumberCpuCores", record["NumberOfCores"]);
                                CimHelper.AddDataValue(processorData, "ProcessorType", record["ProcessorType"]);

                                processorDataList.Add(processorData);
                            }
                            catch (Exception e) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_Processor, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }

                        // The table is written only when at least one row exists, so a WMI answer
                        // with no usable records lets PopulateProcessor fall through to SNMP.
                        if (processorDataList.Count > 0) {
                            CimHelper.AddCimDataTable(tCims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, processorDataList.ToArray(), false);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIProcessor Exception {1}", m_ScanIP, e.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Builds processor rows from the SNMP CPU query, starting the SNMP probe on demand if it
        /// has never run, and writes them as one "Processor" table. Returns true only when at least
        /// one row was built.
        /// </summary>
        private bool PopulateSNMPProcessor() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPProcessor", m_ScanIP);
                }

                if (NAScanEngineStatus.NotStart == snmpStatus) {
                    TrySNMP();
                }

                if (snmpStatus == NAScanEngineStatus.Succeeded
                    && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.CPU)) {

                    List<Dictionary<string, string>> processorDataList = new List<Dictionary<string, string>>();

                    int cpuId = 0;
                    foreach (Dictionary<string, string> record in snmpResults[NASnmpProbe.SNMPQueries.CPU]) {
                        try {
                            Dictionary<string, string> processorData = new Dictionary<string, string>();
                            // CPUID is made up from a counter in record order: CPU0, CPU1 and so
                            // on. The counter advances before the remaining fields are read, so a
                            // record that throws later leaves a gap. For example, if the second
                            // record fails, the rows are CPU0 and CPU2.
                            CimHelper.AddDataValue(processorData, "CPUID", string.Format("CPU{0}", cpuId++));
                            CimHelper.AddDataValue(processorData, "Description", string.IsNullOrEmpty(record["Description"]) ? "Other" : record["Description"]);
                            // Name takes the raw Description, so an empty Description gives an
                            // empty Name while the Description column shows "Other".
                            CimHelper.AddDataValue(processorData, "Name", record["Description"]);
                            // ProcessorType is the same fixed value for every SNMP row, and
                            // ProcessorID holds the SNMP record's Index.
                            CimHelper.AddDataValue(processorData, "ProcessorType", "2");
                            CimHelper.AddDataValue(processorData, "ProcessorID", record["Index"]);

                            processorDataList.Add(processorData);
                        }
                        catch (Exception e) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.CPU, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }

                    if (processorDataList.Count > 0) {
                        CimHelper.AddCimDataTable(tCims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, processorDataList.ToArray(), false);
                        return true;
                    }
                }
            }
            catch (Exception e) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPProcessor Exception {1}", m_ScanIP, e.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// Application data comes only from WMI here, with no SNMP or other fallback as the
        /// processor path has.
        /// </summary>
        private void PopulateApplication() {
            if (logger.IsDebugEnabled) {
                logger.DebugFormat( "{0} PrepareData: PopulateApplication", m_ScanIP);
            }

            PopulateWMIApplication();
        }
    }
}
