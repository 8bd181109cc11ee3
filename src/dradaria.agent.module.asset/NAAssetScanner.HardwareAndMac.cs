/*
 * Turns probe results already gathered for one scanned host into named CIM data tables added to
 * tCims: USB devices, BIOS, server features and printers from the WMI results; Cisco UCM, physical
 * entities and the working SNMP settings from the SNMP results; plus a precheck health row and SSH
 * login details for a Mac. Each WMI method acts only when wmiScanStatus is Succeeded and its query
 * key is present. Each SNMP method calls TrySNMPIntMib while snmpStatus is still NoRun, then reads
 * snmpResults. Rows are built one per result inside their own try, so a bad result drops only its
 * row, and an outer try keeps any failure inside the method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.DirectoryServices;
using Microsoft.Win32;
using log4net;
using SolarWinds.Net.SNMP;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.probe;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using System.Management;
using System.Linq;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Builds the USBDevice table from the Win32_USBController WMI results, keeping Caption,
        /// Manufacturer and Status per controller; returns true only when at least one row was
        /// added.
        /// </summary>
        private bool PopulateWMIUSBDevices()
        {
			try
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: PopulateWMIUSBDevices", m_ScanIP);
				// All three conditions must hold before indexing wmiResults, so a failed or
				// skipped WMI scan or a missing query simply yields false.
				if ((NAScanEngineStatus.Succeeded == wmiScanStatus)
				    && (wmiResults != null)
				    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_USBController))
				{
					ArrayList alUSBDevices = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_USBController];
					if (alUSBDevices != null)
					{
						if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_USBController({1})",m_ScanIP, alUSBDevices.Count );
						var list = new List<Dictionary<string, string>>();
						// Each result gets its own try, so an exception while reading one
						// controller skips that row and the loop goes on with the rest.
						foreach (NAProbeResults<string, string> h in alUSBDevices)
						{
							try
							{
								Dictionary<string, string> props = new Dictionary<string, string>();
								CimHelper.AddDataValue(props, "Caption", h["Caption"]);
								CimHelper.AddDataValue(props, "Manufacturer", h["Manufacturer"]);
								CimHelper.AddDataValue(props, "Status", h["Status"]);
								list.Add(props);
							}
							catch (Exception ex)
							{
								if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateWMIUSBDevices, Exception: {1}", m_ScanIP, ex.ToString());
							}
						}
						// With zero rows no table is added at all and the method falls through to
						// return false.
						if (list.Count > 0)
						{
							CimHelper.AddCimDataTable(tCims, "USBDevice", USBDeviceKeys.FIELDS,USBDeviceKeys.KEYS, list.ToArray(), false);
							return true;
						}
					}
				}
			}
			catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIUSBDevices Exception {1}", m_ScanIP, e.ToString());
            }
			return false;
		}

        /// <summary>
        /// Builds the BIOS table from Win32_BIOS results, converting the release date and joining
        /// the SMBIOS major and minor numbers into one version field.
        /// </summary>
        private bool PopulateBIOS()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateBIOS", m_ScanIP);
                if ((NAScanEngineStatus.Succeeded == wmiScanStatus)
                    && (wmiResults != null)
                    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_BIOS))
                {
                    ArrayList alBios = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_BIOS];
                    if (alBios != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_BIOS({1})", m_ScanIP, alBios.Count);
                        var list = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> h in alBios)
                        {
                            try
                            {
                                Dictionary<string, string> props = new Dictionary<string, string>();
                                CimHelper.AddDataValue(props, "CurrentLanguage", h["CurrentLanguage"]);
                                CimHelper.AddDataValue(props, "Manufacturer", h["Manufacturer"]);
                                // ReleaseDate arrives as a WMI DMTF datetime string; if it cannot
                                // be parsed the conversion throws and the per-row catch drops this
                                // BIOS row.
                                DateTime reldate = ManagementDateTimeConverter.ToDateTime(h["ReleaseDate"]);
                                string formatDate = Utility.FormatTimeString(reldate);
                                // A null formatted date is only traced, and the null is still
                                // passed on as the ReleaseDate value.
                                if (formatDate == null)
                                    logger.TraceFormat("PopulateBIOS: Unrecognized date format found [{0}], ignoring value.", reldate);
                                CimHelper.AddDataValue(props, "ReleaseDate", formatDate);
                                CimHelper.AddDataValue(props, "SerialNumber", h["SerialNumber"]);
                                string biosver = h["SMBIOSBIOSVersion"];
                                CimHelper.AddDataValue(props, "SMBIOSBIOSVersion", biosver);
                                string major = h["SMBIOSMajorVersion"];
                                string minor = h["SMBIOSMinorVersion"];
                                // For major "2" and minor "7" this gives "2.7"; if both are null,
                                // C# concatenation treats them as empty and the value becomes ".".
                                string smbios = major + '.' + minor;
                                CimHelper.AddDataValue(props, "SMBIOSVersion", smbios);
                                list.Add(props);
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateWMIBIOS, Exception: {1}", m_ScanIP, ex.ToString());
                            }
                        }
                        // Same rule as the other WMI tables: no rows means no BIOS table and a
                        // false result.
                        if (list.Count > 0)
                        {
                            CimHelper.AddCimDataTable(tCims, "BIOS", BIOSKeys.FIELDS, BIOSKeys.KEYS, list.ToArray(), false);
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIBIOS Exception {1}", m_ScanIP, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Builds the ServerFeature table from Win32_ServerFeature results with each feature's
        /// Name, ID and ParentID, so ParentID lets a reader rebuild the feature tree.
        /// </summary>
        private bool PopulateServerFeature()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateServerFeature", m_ScanIP);
                if ((NAScanEngineStatus.Succeeded == wmiScanStatus)
                    && (wmiResults != null)
                    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ServerFeature))
                {
                    ArrayList alServerFeatures = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ServerFeature];
                    if (alServerFeatures != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ServerFeature({1})", m_ScanIP, alServerFeatures.Count);
                        var list = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> h in alServerFeatures)
                        {
                            try
                            {
                                Dictionary<string, string> props = new Dictionary<string, string>();
                                CimHelper.AddDataValue(props, "Name", h["Name"]);
                                CimHelper.AddDataValue(props, "ID", h["ID"]);
                                CimHelper.AddDataValue(props, "ParentID", h["ParentID"]);
                                list.Add(props);
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulateWMIServerFeature, Exception: {1}", m_ScanIP, ex.ToString());
                            }
                        }
                        if (list.Count > 0)
                        {
                            CimHelper.AddCimDataTable(tCims, "ServerFeature", ServerFeaturesKeys.FIELDS, ServerFeaturesKeys.KEYS, list.ToArray(),false);                                
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIServerFeature Exception {1}", m_ScanIP, e.ToString());
            }
            return false;
        }

		/// <summary>
		/// Records "data_printers " in m_history before loading printers; the bool from
		/// PopulateWMIPrinters is not used here.
		/// </summary>
		private void PopulatePrinters()
		{
			if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulatePrinters", m_ScanIP);
			m_history += "data_printers ";
			PopulateWMIPrinters();
		}

		private bool PopulateWMIPrinters()
		{
			try
			{
				if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIPrinters", m_ScanIP);
				if ((NAScanEngineStatus.Succeeded == wmiScanStatus)
				    && (wmiResults != null)
				    && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Printer))
				{
					ArrayList alPrinters = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Printer];
					if (alPrinters != null)
					{
						if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Printer({1})",m_ScanIP, alPrinters.Count );
						var list = new List<Dictionary<string, string>>();
						foreach (NAProbeResults<string, string> h in alPrinters)
						{
							try
							{
								Dictionary<string, string> props = new Dictionary<string, string>();
								// Fields are renamed on the way in: WMI DriverName becomes Name,
								// WMI Name becomes Path, PortName becomes Port and Default becomes
								// SystemDefault.
								CimHelper.AddDataValue(props, "Name", h["DriverName"]);
								CimHelper.AddDataValue(props, "Path", h["Name"]);
								CimHelper.AddDataValue(props, "Port", h["PortName"]);
								CimHelper.AddDataValue(props, "SystemDefault", h["Default"]);
								list.Add(props);
							}
							catch (Exception ex)
							{
								if (logger.IsDebugEnabled)  logger.DebugFormat("{0} PrepareData, PopulateWMIPrinters, Exception: {1}",m_ScanIP, ex.ToString());
							}
						}
						if (list.Count > 0)
						{
							CimHelper.AddCimDataTable(tCims,
								"Printer",
								PrinterKeys.FIELDS,
								PrinterKeys.KEYS,
								list.ToArray(),false);
                            return true;

						}
						
					}
				}
			}
			catch (Exception e)
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: PopulateWMIPrinters Exception {1}",m_ScanIP, e.ToString());
			}
			return false;
		}

		/// <summary>
		/// Builds the Cucmdiscovery table from the SNMP CUCM results, one row per entry with
		/// ccmName, ccmVersion and Index.
		/// </summary>
		private void PopulateCUCM()
		{
			try
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: Populate CiscoUCM", m_ScanIP);
				m_history += "data_cucm ";
				// The SNMP probe is started only when it has not run yet, and the status is
				// checked again just below before snmpResults is read.
				if (snmpStatus == NAScanEngineStatus.NoRun)
					TrySNMPIntMib();

				if ((NAScanEngineStatus.Succeeded == snmpStatus) && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.CUCM))
				{
					List<Dictionary<string, string>> alCucm = new List<Dictionary<string, string>>();
					// Each entry is a plain Dictionary, whose indexer throws on a missing key, so
					// an entry lacking any of the three fields is dropped by the catch.
					foreach (Dictionary<string, string> h in snmpResults[NASnmpProbe.SNMPQueries.CUCM])
					{
						try
						{
							Dictionary<string, string> props = new Dictionary<string, string>();
							CimHelper.AddDataValue(props, "ccmName", h["ccmName"]);
							CimHelper.AddDataValue(props, "ccmVersion", h["ccmVersion"]);
							CimHelper.AddDataValue(props, "Index", h["Index"]);
							alCucm.Add(props);
						}
						catch (Exception ex)
						{
							if (logger.IsDebugEnabled)  logger.DebugFormat("{0} PrepareData, SNMPQueries.CUCM, Exception: {1}",m_ScanIP, ex.ToString());
						}
					}
					// Unlike the WMI tables, this one is added even when no entry produced a row,
					// giving an empty Cucmdiscovery table.
					CimHelper.AddCimDataTable(tCims,
							"Cucmdiscovery", CUCMKeys.FIELDS, CUCMKeys.KEYS, alCucm.ToArray(),false);                    

					}
			}
			catch (Exception e)
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}",m_ScanIP, e.ToString());
			}
		}

		/// <summary>
		/// Builds the PhyEntity table from the SNMP phyEntity results with Model, Serialnumber,
		/// Manufacturer and Index per entry.
		/// </summary>
		private void PopulatePhyEntity()
		{
			try
			{
				if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: Populate PhyEntity", m_ScanIP);

				m_history += "data_phyentity ";
				if (snmpStatus == NAScanEngineStatus.NoRun)
					TrySNMPIntMib();

				if ((NAScanEngineStatus.Succeeded == snmpStatus) && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.phyEntity))
				{
					var list = new List<Dictionary<string, string>>();
					foreach (Dictionary<string, string> h in snmpResults[NASnmpProbe.SNMPQueries.phyEntity])
					{
						try
						{
							Dictionary<string, string> props = new Dictionary<string, string>();
							CimHelper.AddDataValue(props, "Model", h["Model"]);
							CimHelper.AddDataValue(props, "Serialnumber", h["Serialnumber"]);
							CimHelper.AddDataValue(props, "Manufacturer", h["Manufacturer"]);
							CimHelper.AddDataValue(props, "Index", h["Index"]);
							list.Add(props);
							// props.Count here is the number of fields in the row just built, not
							// the number of rows collected so far.
							logger.Debug("PopulatePhyEntity alPhyentity.Count [" + props.Count + "]");
						}
						catch (Exception ex)
						{
							if (logger.IsDebugEnabled)  logger.DebugFormat("{0} PrepareData, SNMPQueries.phyEntity, Exception: {1}",m_ScanIP, ex.ToString());
						}
					}
					// Added even when the list is empty; the log line after it puts the row count
					// into the IP argument text.
					CimHelper.AddCimDataTable(tCims, "PhyEntity", PhyEntityKeys.FIELDS, PhyEntityKeys.KEYS, list.ToArray(),false);                    
					logger.DebugFormat("{0} PopulateOhyEntity Done AddCimDataTable PhyEntitysKeys ",
						m_ScanIP + " alPhyEntitys.Count " + list.Count);
				}
			}
			catch (Exception e)
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}",m_ScanIP, e.ToString());
			}
		}

		/// <summary>
		/// Builds the snmpdiscoveryresult table describing the SNMP settings that worked, with the
		/// credential fields that depend on the SNMP version.
		/// </summary>
		private void PopulateSNMPDiscoverySuccess()
		{
			try
			{
				if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: snmpDiscoverySuccess", m_ScanIP);

				m_history += "data_SNMPSUCCESS ";
				if (snmpStatus == NAScanEngineStatus.NoRun)
					TrySNMPIntMib();

					if ((NAScanEngineStatus.Succeeded == snmpStatus) && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.SNMPSUCCESS))
					{
						List<Dictionary<string, string>> alSNMPSuccessResult = new List<Dictionary<string, string>>();
						foreach (Dictionary<string, string> h in snmpResults[NASnmpProbe.SNMPQueries.SNMPSUCCESS])
						{
							try
							{
								Dictionary<string, string> props = new Dictionary<string, string>();
								CimHelper.AddDataValue(props, "version", h["version"]);
								// A null version makes Equals throw below, so that entry is
								// dropped by the per-row catch.
								string snmpversion = h["version"];
                                // Each row carries the same field set: for version "1" or "2" the
                                // v3 fields are set to null, and for "3" community is null. Any
                                // other version string sets none of these and gets only version,
                                // port, retry and timeout.
                                if (snmpversion.Equals("1") ||
                                    snmpversion.Equals("2"))
                                {
                                    // if version is 1/2. community is required.
                                    CimHelper.AddDataValue(props, "community", h["community"]);
									CimHelper.AddDataValue(props, "userName", null);
									CimHelper.AddDataValue(props, "contextName", null);
									CimHelper.AddDataValue(props, "authType", null);
									CimHelper.AddDataValue(props, "authPassword", null);
									CimHelper.AddDataValue(props, "encryptionType", null);
									CimHelper.AddDataValue(props, "encryptionPassword", null);
								}
								else if (snmpversion.Equals("3"))
								{
									// if version is 3. userName, contextName, authentication level is required.
									CimHelper.AddDataValue(props, "userName", h["userName"]);
									CimHelper.AddDataValue(props, "contextName", h["contextName"]);
									CimHelper.AddDataValue(props, "authType", h["authType"]);
									CimHelper.AddDataValue(props, "authPassword", h["authPassword"]);
									CimHelper.AddDataValue(props, "encryptionType", h["encryptionType"]);
									CimHelper.AddDataValue(props, "encryptionPassword", h["encryptionPassword"]);
									CimHelper.AddDataValue(props, "community", null);
								}
								// Port, retry and timeout are read for every version, so an entry
								// missing any of them is dropped.
								CimHelper.AddDataValue(props, "port", h["port"]);
								CimHelper.AddDataValue(props, "retry", h["retry"]);
								CimHelper.AddDataValue(props, "timeout", h["timeout"]);
								alSNMPSuccessResult.Add(props);
							}
							catch (Exception ex)
							{
								if (logger.IsDebugEnabled)  logger.DebugFormat("{0} PrepareData, SNMPQueries.SNMPSUCCESS, Exception: {1}",m_ScanIP, ex.ToString());
							}
						}
						CimHelper.AddCimDataTable(tCims,
							"snmpdiscoveryresult", SnmpDiscoveryResultKeys.FIELDS, SnmpDiscoveryResultKeys.KEYS, alSNMPSuccessResult.ToArray(),false);                       
					}
			}
			catch (Exception e)
			{
				if (logger.IsDebugEnabled)  logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}",m_ScanIP, e.ToString());
			}
		}

		/// <summary>
		/// Builds a single cimdiscoveryhealth row from alDiscoveryPrecheck, pairing each method's
		/// precheck value with its matching result value.
		/// </summary>
		private void PreCheckData()
	   {
		   try
		   {
			   if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PreCheckData", m_ScanIP);
			   // An empty precheck collection means no health table is written.
			   if (alDiscoveryPrecheck.Count > 0)
			   {
				   List<Dictionary<string, string>> alDiscoveryHealth = new List<Dictionary<string, string>>();
				   Dictionary<string, string> props = new Dictionary<string, string>();
				   // The discovery type is always recorded as "remote" for this scanner.
				   CimHelper.AddDataValue(props, "discoverytype", "remote");
				   CimHelper.AddDataValue(props, "wmi", alDiscoveryPrecheck["PrecheckWMI"]);
				   CimHelper.AddDataValue(props, "registryqueries", alDiscoveryPrecheck["PrecheckRegQuery"]);
				   CimHelper.AddDataValue(props, "netbios", alDiscoveryPrecheck["PrecheckNetBios"]);
				   CimHelper.AddDataValue(props, "snmp", alDiscoveryPrecheck["PrecheckSNMP"]);
				   CimHelper.AddDataValue(props, "adminshare", alDiscoveryPrecheck["PrecheckAdminShare"]);
				   CimHelper.AddDataValue(props, "ssh", alDiscoveryPrecheck["PrecheckSSH"]);
				   CimHelper.AddDataValue(props, "wmiresult", alDiscoveryPrecheck["PrecheckWMIResult"]);
				   CimHelper.AddDataValue(props, "registryqueriesresult", alDiscoveryPrecheck["PrecheckRegQueryResult"]);
				   CimHelper.AddDataValue(props, "netbiosresult", alDiscoveryPrecheck["PrecheckNetBiosResult"]);
				   CimHelper.AddDataValue(props, "snmpresult", alDiscoveryPrecheck["PrecheckSNMPResult"]);
				   CimHelper.AddDataValue(props, "adminshareresult", alDiscoveryPrecheck["PrecheckAdminShareResult"]);
				   CimHelper.AddDataValue(props, "sshresult", alDiscoveryPrecheck["PrecheckSSHResult"]);
				   alDiscoveryHealth.Add(props);
				   if (alDiscoveryHealth.Count > 0)
				   {
						CimHelper.AddCimDataTable(tCims,
										   "cimdiscoveryhealth",
										   PreCheck.FIELDS,
										   PreCheck.KEYS,
										   alDiscoveryHealth.ToArray(),false);
				   }
			   }
		   }
		   catch (Exception e)
		   {
			   if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PreCheckData Exception {1}", m_ScanIP, e.ToString());
		   }
	   }

        /// <summary>
        /// Tries each stored SSH credential in turn against m_ipaddr and stops at the first that
        /// connects. On that connection it runs sw_vers to find out whether the host is a Mac,
        /// saves the working login as a Login_Info table, and returns the Mac details found.
        /// </summary>
        private AppleMACInfo PopulateMacSSHCredentials()
        {
			logger.InfoFormat("PopulateMacSSHCredentials: begin");
			string userName = "";
			string password = "";
            string os = string.Empty;
            AppleMACInfo macinfo = new AppleMACInfo();
            // Without SSH credentials in m_prop nothing is attempted and an AppleMACInfo with no
            // fields set is returned.
            if (m_prop.ContainsKey(Keys.SSH_CREDENTIALS))
            {
				// The stored value must be a list of user name and password pairs; any other type
				// makes this cast throw, and it is outside the per-credential try.
				var lstCred = (List<KeyValuePair<string, string>>)m_prop[Keys.SSH_CREDENTIALS];
                foreach (var cred in lstCred)
                {
                    try
                    {
						if (logger.IsDebugEnabled)
						{
							logger.DebugFormat("PopulateMacSSHCredentials: SSH using user:{0}", cred.Key);
						}
						var keyInteract = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(cred.Key);
						// passwordSsh is a class field overwritten for each credential tried, so
						// it holds the password of the attempt in progress while HandleKeyEvent is
						// subscribed to that attempt's prompts.
						passwordSsh = cred.Value;
						keyInteract.AuthenticationPrompt += HandleKeyEvent;

						var connectionInfo = new Renci.SshNet.ConnectionInfo(m_ipaddr.ToString(), cred.Key,new Renci.SshNet.AuthenticationMethod[] { keyInteract });
                        using (var client = new Renci.SshNet.SshClient(connectionInfo))
                        {
                            if (logger.IsInfoEnabled)
                            {
								logger.DebugFormat("PopulateMacSSHCredentials:Connected to {0}", m_ipaddr.ToString());
                            }
                            // A refused or failed connection throws here; the outer catch logs it
                            // and the loop moves to the next credential.
                            client.Connect();
							if (client.IsConnected)
                            {
                                try
                                {
                                    var result = client.RunCommand("sw_vers");
                                    // The host counts as a Mac when the sw_vers output contains
                                    // "MAC " or "MACOS" in any case, so both "Mac OS X" and
                                    // "macOS" product names match.
                                    if (result.Result.IndexOf("MAC ", StringComparison.OrdinalIgnoreCase) != -1 || result.Result.IndexOf("MACOS", StringComparison.OrdinalIgnoreCase) != -1)
                                    {
                                        m_prop[Keys.MAC_DEVICE] = true;
                                        // sw_vers prints one "label: value" pair per line, so
                                        // splitting on newlines lets GetMatch pick the version and
                                        // name lines.
                                        var lines = result.Result.Split('\n');
                                        var version = GetMatch("ProductVersion:", lines);
                                        var name = GetMatch("ProductName:", lines);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("PopulateMacSSHCredentials: MAC Name:{0} version:{1}", name, version);
                                        }
                                        if (!string.IsNullOrEmpty(version))
                                        {
                                            // The matched text is split on ':' and its second part
                                            // trimmed, so "ProductVersion: 10.15.7" gives version
                                            // "10.15.7" and osName "Mac OS X 10.15.7".
                                            string[] verlines = version.Split(':');
                                            os = "Mac OS X " + verlines[1].Trim();
                                            macinfo.osName = os;
                                            macinfo.version = verlines[1].Trim();
										    // A product name containing " Server" marks the host
										    // as a Mac server through otherDesc.
										    if (name.Contains(" Server"))
                                            {
                                                macinfo.otherDesc = "Server";
                                                logger.InfoFormat("PopulateMacSSHCredentials: Its a MAC Server " );
                                            }
                                        }
                                    }
									
									logger.InfoFormat("PopulateMacSSHCredentials: host: {0}, username: {1}. os:{2}.", m_ipaddr.ToString(), cred.Key, os);
                                }
                                catch (Exception ex)
                                {

                                    if (logger.IsErrorEnabled)
                                    {
										logger.ErrorFormat("PopulateMacSSHCredentials: host: {0}, username: {1}. Connected but failed to run sw_vers command {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
                                    }
                                }
                                // Once connected, this credential is kept and the loop ends, even
                                // if sw_vers failed or the host is not a Mac.
                                client.Disconnect();
                                userName = cred.Key;
                                password = cred.Value;
                                if (logger.IsDebugEnabled)
                                {
									logger.DebugFormat("PopulateMacSSHCredentials: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
                                }
                                break;
                            }
                            else
                            {
								logger.InfoFormat("PopulateMacSSHCredentials: Failed to connect using SSH");
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        if (logger.IsErrorEnabled)
                        {
							logger.ErrorFormat("PopulateMacSSHCredentials: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
                        }
                    }
                }
                // Login_Info is written only when a credential connected, since userName and
                // password stay empty otherwise.
                if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password))
                {
                    Dictionary<string, string> props = new Dictionary<string, string>();
                    CimHelper.AddDataValue(props, "UserName", userName);
                    CimHelper.AddDataValue(props, "Password", password);
                    // This call passes a single dictionary rather than an array, so Login_Info
                    // holds just the one working credential.
                    CimHelper.AddCimDataTable(tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, props);
                }
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
					logger.DebugFormat("PopulateMacSSHCredentials: Property contains no SSH credentials:{0}", m_prop.ContainsKey(Keys.SSH_CREDENTIALS));
                }
            }
            logger.InfoFormat("PopulateMacSSHCredentials: end");
            // When no credential connected or the host was not detected as a Mac, the returned
            // object has none of its fields set.
            return macinfo;
        }

    }
}
