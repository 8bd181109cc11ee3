/*
 * Builds the operating-system and network-configuration records for one scanned device and stores
 * them as CIM data tables in tCims. PopulateOperatingSystem collects OS fields into one
 * dictionary. It reads cached WMI results first, then falls back to SNMP when SNMP is enabled or
 * to an ADSI directory lookup otherwise. After that, the SSH-based Mac and Linux probes can
 * overwrite the name and version, and a remote script and a name mapping run before the table is
 * added. PopulateNetworkConfiguration tries WMI, SNMP, NetBIOS and a remote script in that order
 * and stops at the first source that succeeds. The network step reads isMacOrLinuxDevice, which
 * the OS step sets, so running the OS step first lets it skip the script for SSH-identified hosts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Management;
using System.Diagnostics;
using System.ServiceProcess;
using System.ComponentModel;
using System.Security;
using System.Xml.Serialization;
using System.DirectoryServices;
using SolarWinds.Net.SNMP;
using dradaria.agent.module.asset;
using dradaria.agent.module.asset.helpers;
using dradaria.agent.probe;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.AssetDiscovery;
using Renci.SshNet.Common;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Fills the operating system table for the scanned device. The steps run in a fixed order:
        /// Windows-side sources first, then the SSH probes, then the remote script, then name
        /// mapping. Later steps rewrite keys an earlier step wrote, so the order decides which
        /// source wins for each field.
        /// </summary>
        private void PopulateOperatingSystem()
        {
            if(logger.IsDebugEnabled)
                logger.DebugFormat("{0} PrepareData: Operating System", m_ScanIP);
            // m_history records which preparation steps ran for this scan; appending here marks
            // that the OS step was reached.
            m_history += "data_OS ";

            // Every source writes into this one dictionary through CimHelper.AddDataValue. The
            // mapping step at the end relies on a later write for the same key replacing the
            // earlier value.
            Dictionary<string, string> dictOSInfo = new Dictionary<string, string>();
            // SNMP or ADSI is consulted only when WMI yields nothing: a scan that did not succeed,
            // no OS query result, or an exception. The SNMP return value is not acted on, so
            // whatever SNMP wrote stays in the dictionary even when it returns false.
            if (!PopulateWMIOSResult(ref dictOSInfo))
            {
                if (m_isSnmpEnabled)
                {
                    if(PopulateSNMPOS(ref dictOSInfo))
                    {
                    }                    
                }
                else
                {
                    // ADSI is only used when SNMP is disabled. Its return value is ignored, and it
                    // adds data only when the host name is found in the directory result.
                    this.PopulateADSIOS(ref dictOSInfo);
                }
            }

            // Captures the name from whichever source answered. It can be null if none reported
            // one, and that null later decides whether the remote discovery script runs.
            string os = CimHelper.FindDataValue(dictOSInfo, CimHelper.REPORTEDOS);
            try
            {
                // The Mac probe runs whatever WMI or the other sources found. A nonempty osName
                // overrides the reported name and version, so a Mac reachable over SSH replaces
                // any directory-derived name.
                AppleMACInfo acInfo = PopulateMacSSHCredentials();
                if (!string.IsNullOrEmpty(acInfo.osName))
                {
                    os = acInfo.osName;
                    CimHelper.AddDataValue(dictOSInfo, CimHelper.REPORTEDOS, os);
					CimHelper.AddDataValue(dictOSInfo, CimHelper.VERSION, acInfo.version);
                    if (!string.IsNullOrEmpty(acInfo.otherDesc))
                    {
                        // Any nonempty otherDesc stores the fixed text "Server", not the text the
                        // probe returned.
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.OTHERTYPEDESCRIPTION, "Server");
                    }

                    if(logger.IsDebugEnabled)
                        logger.DebugFormat("{0} PrepareData: Operating System {1}", this.m_ScanIP, os);
                    // This flag later stops PopulateNetworkConfiguration from running the network
                    // discovery script for this host.
                    isMacOrLinuxDevice = true;
                }
            }
            catch (Exception ex)
            {
                if(logger.IsErrorEnabled)
                    logger.ErrorFormat("{0} PrepareData: PopulateMacSSHCredentials failed:", ex.Message);
            }
            try
            {
                // The Linux probe runs after the Mac probe, so when both report a name the Linux
                // value is written last. Each field is written only when nonempty, so values from
                // WMI or the Mac probe survive for fields Linux leaves empty. Note that
                // isMacOrLinuxDevice is set only when ReportedOs is present, not merely OsName.
                LinuxInfo linuxinfo = this.PopulateLinuxSShCredentials();
                if (linuxinfo != null && !string.IsNullOrEmpty(linuxinfo.OsName))
                {
                    logger.Debug("PrepareData: Operating System linux populating Values");
                    if (!string.IsNullOrEmpty(linuxinfo.ReportedOs))
                    {
                        os = linuxinfo.ReportedOs;
                        if(logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: Operating System {1}", this.m_ScanIP, os);
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.REPORTEDOS, os);
                        isMacOrLinuxDevice = true;
                    }
                    if (!string.IsNullOrEmpty(linuxinfo.Version))
                    {
                        if(logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: Operating System {1}", this.m_ScanIP, linuxinfo.Version);
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.VERSION, linuxinfo.Version);
                    }
                    if (!string.IsNullOrEmpty(linuxinfo.OsArchitecture))
                    {
                        if(logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: Operating System {1}", this.m_ScanIP, linuxinfo.OsArchitecture);
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.OSARCHITECTURE, linuxinfo.OsArchitecture);
                    }
                    if (!string.IsNullOrEmpty(linuxinfo.OsType))
                    {
                        if(logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: Operating System {1}", this.m_ScanIP, linuxinfo.OsType);
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.OSTYPE, linuxinfo.OsType);
                    }
                    if (!string.IsNullOrEmpty(linuxinfo.OtherTypeDescription))
                    {
                        if(logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: Operating System", linuxinfo.OtherTypeDescription);
                        CimHelper.AddDataValue(dictOSInfo, CimHelper.OTHERTYPEDESCRIPTION, linuxinfo.OtherTypeDescription);
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("{0} PrepareData: PopulateLinuxSShCredentials failed:", ex.Message);                    
            }

            // The remote OS discovery script runs only when no source gave a name before the SSH
            // probes and the device is not ESX. It uses the agent's configured user name and
            // password against the scanned address.
            if (os == null && !isEsx)
			{
				RemoteExecutionWrapper.ExecuteOSDiscoveryScript(dictOSInfo, this.m_ipaddr.ToString(),
																CredentialsConfig.Instance.AgentUserName,
																CredentialsConfig.Instance.AgentPassword, logger);
			}

            // Re-read the name because the script, or the SSH probes, may have written a new one.
            os = CimHelper.FindDataValue(dictOSInfo, CimHelper.REPORTEDOS);
            if (os == null)
            {
                // Falls back to a fixed label so the OS row always carries a reported name, even
                // when every source failed.
                CimHelper.AddDataValue(dictOSInfo, CimHelper.REPORTEDOS, "Other Operating System");
            }
            else
            {
                // MappingOS normalizes the raw name, and the result is written back only when it
                // differs from what is stored.
                string mappedOsName = MappingOS(os);
                if (os != mappedOsName)
                {                        
					CimHelper.AddDataValue(dictOSInfo, CimHelper.REPORTEDOS, mappedOsName);
				}
            }
            // Turns the collected dictionary into one row of the operating system CIM table, using
            // the class's field and key lists.
            CimHelper.AddCimDataTable(this.tCims, OperatingSystemKeys.CLASS_NAME, OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, dictOSInfo);
        }

        /// <summary>
        /// Copies OS fields from cached WMI results. It returns true only when the WMI scan
        /// succeeded and one of the two OS query results exists and is non-null. License handling
        /// afterwards never changes that result. Any exception returns false, even though fields
        /// written before it remain in theOSData.
        /// </summary>
        private bool PopulateWMIOSResult(ref Dictionary<string, string> theOSData)
        {
            string InstallDate = string.Empty;
            string LocalDateTime = string.Empty;
            string OSArchitecture = string.Empty;

            try
            {
                if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: PopulateWMIOSResult started", m_ScanIP);

                if (NAScanEngineStatus.Succeeded == wmiScanStatus)
                {
                    // The full OS query is preferred. The basic query is the fallback: it lacks
                    // the SKU, product suite, suite mask and other-type fields, and its string
                    // fields are passed through FilterAscii.
                    if (this.wmiResults != null && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL))
                    {
						ArrayList aLOS = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL];
						if (aLOS != null)
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL({0})", aLOS.Count);

							foreach (NAProbeResults<string, string> item in aLOS)
							{
								string reportedOs = FormateOSName(item["Caption"]);

								// The install date is converted by Utility.FormatTimeString. An
								// empty value, a null result or a thrown exception all store null,
								// so the key is still written.
								InstallDate = item["InstallDate"];
								string formatInstallDate = null;
								if (!string.IsNullOrEmpty(InstallDate))
								{
									try
									{
										formatInstallDate = Utility.FormatTimeString(InstallDate);
										if (formatInstallDate == null)
										{
											logger.TraceFormat("PopulateWMIOSResult - FULL: Unrecognized date format found [{0}], ignoring value.", InstallDate);
										}
									}
									catch
									{
										formatInstallDate = null;
									}
								}
								CimHelper.AddDataValue(theOSData, CimHelper.INSTALLDATE, formatInstallDate);

								LocalDateTime = item["LocalDateTime"];
								OSArchitecture = item["OSArchitecture"];
								// When WMI gives no OSArchitecture, it is derived from the cached
								// processor-architecture parameter. "x86" maps to "32-bit" and any
								// other value, for example "AMD64", maps to "64-bit". A missing
								// query or an empty list throws and leaves the value null.
								if (string.IsNullOrEmpty(OSArchitecture))
								{
									try
									{
										ArrayList alList = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Params_ProcessorArch];
										NAProbeResults<string, string> processorArch = (NAProbeResults<string, string>)alList[0];
										OSArchitecture = processorArch[CimHelper.VARIABLEVALUE].Equals("x86") ? "32-bit" : "64-bit";
									}
									catch
									{
										OSArchitecture = null;
									}
								}
								CimHelper.AddDataValue(theOSData, CimHelper.OSARCHITECTURE, OSArchitecture);

								CimHelper.AddDataValue(theOSData, CimHelper.REPORTEDOS, reportedOs);
								CimHelper.AddDataValue(theOSData, CimHelper.CSDVERSION, item["CSDVersion"]);
								CimHelper.AddDataValue(theOSData, CimHelper.SERVICEPACKMAJOR, item["ServicePackMajorVersion"]);
								CimHelper.AddDataValue(theOSData, CimHelper.SERVICEPACKMINOR, item["ServicePackMinorVersion"]);
								CimHelper.AddDataValue(theOSData, CimHelper.SERIALNUMBER, item["SerialNumber"]);
								CimHelper.AddDataValue(theOSData, CimHelper.VERSION, item["Version"]);

								CimHelper.AddDataValue(theOSData, CimHelper.OSTYPE, item["OSType"]);
								CimHelper.AddDataValue(theOSData, CimHelper.OPERATINGSYSTEMSKU, item["OperatingSystemSKU"]);
								CimHelper.AddDataValue(theOSData, CimHelper.OSPRODUCTSUITE, item["OSProductSuite"]);
								CimHelper.AddDataValue(theOSData, CimHelper.OTHERTYPEDESCRIPTION, item["OtherTypeDescription"]);
								CimHelper.AddDataValue(theOSData, CimHelper.SUITEMASK, item["SuiteMask"]);

								CimHelper.AddDataValue(theOSData, CimHelper.PUBLISHER, item["Manufacturer"]);
								CimHelper.AddDataValue(theOSData, CimHelper.WPRODUCTTYPE, item["ProductType"]);
								try
								{
									// LastBootUpTime arrives as a WMI datetime string and is
									// converted to a local DateTime. CimHelper.ValidateDate may
									// substitute another value, and the substitute is then used
									// for both the stored boot time and the uptime.
									DateTime dtmBootup = ManagementDateTimeConverter.ToDateTime(item[CimHelper.LASTBOOTUPTIME].ToString());
									// Validate the value
									DateTime validatedDate = CimHelper.ValidateDate(dtmBootup);
									if (dtmBootup != validatedDate)
									{
										if (logger.IsDebugEnabled)
										{
											logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failded validation. LastBootUpTim set to {1}",
												Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"),
												Utility.DtTm_ToString_InvariantCulture(validatedDate, "yyyy-MM-dd HH:mm:ss.fff"));
										}
										dtmBootup = validatedDate;
									}

									TimeSpan tsUptime = (DateTime.Now).Subtract(dtmBootup);
									// The "#" format gives whole seconds with no decimals: an
									// uptime of 3600.6 seconds becomes "3601", while exactly zero
									// becomes an empty string.
									string timesystemup = tsUptime.TotalSeconds.ToString("#");

									CimHelper.AddDataValue(theOSData, CimHelper.LASTBOOTUPTIME, Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"));
									CimHelper.AddDataValue(theOSData, CimHelper.TIMESYSTEMUP, timesystemup);
									if (logger.IsDebugEnabled)
									{
										logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}", Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"), timesystemup);
									}
								}
								catch (Exception ex)
								{
									// A failure here only skips the boot time and uptime keys; the
									// fields already written for this row are kept.
									if (logger.IsErrorEnabled)
									{
										logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", ex);
									}
								}
							}
						}
						else
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("{0} PrepareData, WQL_Win32_OperatingSystem_Full contains no data", m_ScanIP);

							// Returning false lets PopulateOperatingSystem fall back to SNMP or
							// ADSI; nothing has been written yet on this path.
							return false;
						}
					}
					else if (this.wmiResults != null && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem))
					{
						ArrayList aLOS = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem];
						if (aLOS != null)
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem({1})", m_ScanIP, aLOS.Count);

							foreach (NAProbeResults<string, string> item in aLOS)
							{
								string reportedOs = FormateOSName(item["Caption"]);

								InstallDate = item["InstallDate"];
								string formatInstallDate = null;
								if (!string.IsNullOrEmpty(InstallDate))
								{
									try
									{
										formatInstallDate = Utility.FormatTimeString(InstallDate);
										if (formatInstallDate == null)
										{
											logger.TraceFormat("PopulateWMIOSResult: Unrecognized date format found [{0}], ignoring value.", InstallDate);
										}
									}
									catch
									{
										formatInstallDate = null;
									}
								}
								CimHelper.AddDataValue(theOSData, CimHelper.INSTALLDATE, formatInstallDate);

								LocalDateTime = item["LocalDateTime"];
								// The basic query has no OSArchitecture column, so the value is
								// always derived from the processor-architecture parameter here.
								OSArchitecture = null;
								try
								{
									ArrayList alList = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Params_ProcessorArch];
									NAProbeResults<string, string> processorArch = (NAProbeResults<string, string>)alList[0];
									OSArchitecture = processorArch[CimHelper.VARIABLEVALUE].Equals("x86") ? "32-bit" : "64-bit";
								}
								catch
								{
									OSArchitecture = null;
								}
								CimHelper.AddDataValue(theOSData, CimHelper.OSARCHITECTURE, OSArchitecture);
								CimHelper.AddDataValue(theOSData, CimHelper.REPORTEDOS, reportedOs);
								// Unlike the full-query path, these identifying fields are
								// filtered through FilterAscii before being stored.
								CimHelper.AddDataValue(theOSData, CimHelper.CSDVERSION, FilterAscii(item["CSDVersion"]));
								CimHelper.AddDataValue(theOSData, CimHelper.SERVICEPACKMAJOR, FilterAscii(item["ServicePackMajorVersion"]));
								CimHelper.AddDataValue(theOSData, CimHelper.SERVICEPACKMINOR, FilterAscii(item["ServicePackMinorVersion"]));
								CimHelper.AddDataValue(theOSData, CimHelper.SERIALNUMBER, FilterAscii(item["SerialNumber"]));
								CimHelper.AddDataValue(theOSData, CimHelper.VERSION, FilterAscii(item["Version"]));
								CimHelper.AddDataValue(theOSData, CimHelper.OSTYPE, item["OSType"]);

								CimHelper.AddDataValue(theOSData, CimHelper.PUBLISHER, item["Manufacturer"]);
								CimHelper.AddDataValue(theOSData, CimHelper.WPRODUCTTYPE, item["ProductType"]);

								try
								{
									DateTime dtmBootup = ManagementDateTimeConverter.ToDateTime(item[CimHelper.LASTBOOTUPTIME].ToString());
									// Validate the value
									DateTime validatedDate = CimHelper.ValidateDate(dtmBootup);
									if (dtmBootup != validatedDate)
									{
										if (logger.IsDebugEnabled)
										{
											logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failed validation. LastBootUpTime set to {1}",
																Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"),
																Utility.DtTm_ToString_InvariantCulture(validatedDate, "yyyy-MM-dd HH:mm:ss.fff"));
										}
										dtmBootup = validatedDate;
									}

									TimeSpan tsUptime = (DateTime.Now).Subtract(dtmBootup);
									string timesystemup = tsUptime.TotalSeconds.ToString("#");

									CimHelper.AddDataValue(theOSData, CimHelper.LASTBOOTUPTIME, Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"));
									CimHelper.AddDataValue(theOSData, CimHelper.TIMESYSTEMUP, timesystemup);
									if (logger.IsDebugEnabled)
									{
										logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}",
															Utility.DtTm_ToString_InvariantCulture(dtmBootup, "yyyy-MM-dd HH:mm:ss.fff"), timesystemup);
									}
								}
								catch (Exception ex)
								{
									if (logger.IsErrorEnabled)
									{
										logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", ex);
									}
								}
							}
						}
						else
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("{0} PrepareData, WQL_Win32_OperatingSystem contains no data", this.m_ScanIP);

							return false;
						}

					}
					else
					{
						if(logger.IsDebugEnabled)
							logger.DebugFormat("{0} PrepareData, WMI OperatingSystem contains no data", this.m_ScanIP);

						// Neither OS query is in the cached results, so WMI cannot supply the OS.
						return false;
					}

					// License data is read only after an OS row was processed, and a missing or
					// empty license result still lets the method return true.
					if (this.wmiResults != null && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_LicenseInfo))
					{
						ArrayList aLLicense = this.wmiResults[NAWmiProbe.WMI_QUERIES.REG_LicenseInfo];
						if (aLLicense != null)
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo({0})", aLLicense.Count);

							string licenseType = string.Empty;
							string partialProductKey = string.Empty;
							// The caption query supplies the license description and partial
							// product key only when it returned exactly one row. Otherwise
							// licenseType and partialProductKey stay empty.
							if (this.wmiResults != null && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_Caption))
							{
								ArrayList alCaption = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_Caption];
								if (alCaption.Count == 1)
								{
									Dictionary<string, string> dictCaption = (Dictionary<string, string>)alCaption[0];
									licenseType = LicenseUtil.GetLicenseType(dictCaption["Description"]);
									partialProductKey = dictCaption["PartialProductKey"];
								}
							}

							foreach (NAProbeResults<string, string> item in aLLicense)
							{
								try
								{
									// Process for retail or non-volume license
									// Check if a product key is of a volume license
									string digitalProductId = item["DigitalProductId"];
									string keyStr = string.Empty;
									// When LicenseUtil recognizes a volume license key, keyStr
									// replaces the raw DigitalProductId and the partial key is
									// appended. For example, keyStr "ABC" with partial key "XYZ"
									// is stored as "ABC - Partial Key: XYZ".
									if (LicenseUtil.IsVolumeLicenseKey(digitalProductId, ref keyStr))
									{
										digitalProductId = keyStr;
										if (!string.IsNullOrEmpty(partialProductKey))
										{
											digitalProductId += " - Partial Key: " + partialProductKey;
										}
									}

									CimHelper.AddDataValue(theOSData, CimHelper.LICENSEKEY, digitalProductId);
									CimHelper.AddDataValue(theOSData, CimHelper.LICENSETYPE, licenseType);
								}
								catch (Exception ex)
								{
									if(logger.IsDebugEnabled)
										logger.DebugFormat("{0} PrepareData, REG_LicenseInfo, Exception: {1}", m_ScanIP, ex.ToString());

									// On failure both license keys are still written, as null, so
									// the row keeps those columns.
									CimHelper.AddDataValue(theOSData, CimHelper.LICENSEKEY, null);
									CimHelper.AddDataValue(theOSData, CimHelper.LICENSETYPE, null);
								}
							}
						}
						else
						{
							if(logger.IsDebugEnabled)
								logger.DebugFormat("{0} PrepareData, REG_LicenseInfo contains no data", m_ScanIP);
						}
					}

                    return true;
                }
            }
            catch (Exception ex)
            {
                if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData, PopulateWMIOSResult, Exception: {1}", m_ScanIP, ex.ToString());
            }

            // Reached when the WMI scan did not succeed or an exception was caught.
            return false;
        }

        /// <summary>
        /// Looks the host up in the ADSI result table by its lower-cased name. It returns true
        /// whenever the host entry exists, even if it has no OS attributes, and false when the host
        /// is absent or the lookup throws.
        /// </summary>
        private bool PopulateADSIOS(ref Dictionary<string, string> theOSData)
        {
            try
            {
                if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: ADSI query the devicename is {1}", this.m_ScanIP, this.m_host);
                m_history += "ADSI_scan ";

                Hashtable htDevices = GetADSIResult();
                if (htDevices.ContainsKey(m_host.ToLower()))
                {
                    Dictionary<ADSI_ATTRIBUTES, string> item = (Dictionary<ADSI_ATTRIBUTES, string>)htDevices[m_host.ToLower()];

                    string os = null;
                    string sp = null;
                    string version = null;
                    if (item.ContainsKey(ADSI_ATTRIBUTES.OS))
                    {
                        os = item[ADSI_ATTRIBUTES.OS];
                    }
                    if (item.ContainsKey(ADSI_ATTRIBUTES.OS_SP))
                    {
                        sp = item[ADSI_ATTRIBUTES.OS_SP];
                    }
                    if (item.ContainsKey(ADSI_ATTRIBUTES.OS_VERSION))
                    {
                        version = item[ADSI_ATTRIBUTES.OS_VERSION];
                    }

                    if (!string.IsNullOrEmpty(os))
                    {
                        string reportedOs = "";
                        // Names containing "Windows" get a "Microsoft " prefix; for example,
                        // "Windows Server Standard" becomes "Microsoft Windows Server Standard".
                        // Other names are kept as given.
                        if (-1 == os.IndexOf("Windows"))
                            reportedOs = os;
                        else
                            reportedOs = "Microsoft " + os;

                        // Either way the ADSI name is written, so it replaces any name already in
                        // the dictionary.
                        string os1 = CimHelper.FindDataValue(theOSData, CimHelper.REPORTEDOS);
                        if (os1 == null)
                        {
                            CimHelper.AddDataValue(theOSData, CimHelper.REPORTEDOS, reportedOs);
                        }
                        else
                        {
                            CimHelper.AddDataValue(theOSData, CimHelper.REPORTEDOS, reportedOs);
                        }
                    }

                    // Version and service pack are written only when nonempty, so values already
                    // present are left untouched.
                    if (!String.IsNullOrEmpty(version))
                        CimHelper.AddDataValue(theOSData, CimHelper.VERSION, version);
                    if (!String.IsNullOrEmpty(sp))
                        CimHelper.AddDataValue(theOSData, CimHelper.CSDVERSION, sp);

                    return true;
                }
            }
            catch (Exception ex)
            {
                if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData, ADSI query Exception: {1}", m_ScanIP, ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Reads OS data from SNMP, running the SNMP probe first if it has not been tried. It
        /// returns true only if at least one row's caption lacks "Windows". Any exception, such as
        /// a row without a Caption, is logged and the flag computed so far is returned.
        /// </summary>
        private bool PopulateSNMPOS(ref Dictionary<string, string> theOSData)
        {
            bool bIsSNMP = false;
            try
            {

				if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData: PopulateSNMPOS ", m_ScanIP);

                if (NAScanEngineStatus.NotScaned == this.snmpStatus)
                {
                    // TrySNMP is expected to move snmpStatus out of NotScaned, and the status is
                    // checked again right after.
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == snmpStatus)
                {
                    if (this.snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.SNMPOperatingSystem))
                    {
                        foreach (Dictionary<string, string> item in this.snmpResults[NASnmpProbe.SNMPQueries.SNMPOperatingSystem])
                        {
                                string os = item["Caption"];
                                // A caption without "Windows" marks the device as a genuine
                                // SNMP-identified host. The caption is stored either way.
                                if (!os.Contains("Windows"))
                                    bIsSNMP = true;

                                CimHelper.AddDataValue(theOSData, CimHelper.REPORTEDOS, os);

                                // identify checking FortiGate OS Version
                                if(logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData: PopulateSNMPOS checking FortiGate OS Version", m_ScanIP); 

								// Logs every key and value of the row at debug level to show which
								// fields the device returned.
								foreach (var kv in item)  
								{  
                                   if(logger.IsDebugEnabled)
                                       logger.DebugFormat("Key = {0}, Value = {1}", kv.Key, kv.Value);  
								} 
                               
                                // Only some devices return a Version field, and the version is
                                // written only when that key exists.
                                if(item.ContainsKey("Version"))
                                {
                                    if(logger.IsDebugEnabled)
                                        logger.DebugFormat("{0} PrepareData: PopulateSNMPOS FortiGate Version Found", m_ScanIP);

                                    string osVersion = item["Version"];
                                    if(logger.IsDebugEnabled)
                                        logger.DebugFormat("{0} PrepareData: PopulateSNMPOS FortiGate Version [{1}]", m_ScanIP, osVersion);

                                    CimHelper.AddDataValue(theOSData, CimHelper.VERSION, osVersion);
                                }                        

                
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if(logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData, PopulateSNMPOS, Exception: {1}", m_ScanIP, ex.ToString());
            }
            return bIsSNMP;
        }

        /// <summary>
        /// Fills the network adapter and adapter-configuration tables from the first source that
        /// succeeds. When none does, default network data is written instead.
        /// </summary>
        private void PopulateNetworkConfiguration()
        {
            if(logger.IsDebugEnabled)
                logger.DebugFormat("{0} PrepareData: NetworkConfiguration", m_ScanIP);
            m_history += "data_Net ";

            List<Dictionary<string, string>> alNACs = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> alNetAdapters = new List<Dictionary<string, string>>();

            // The same two lists are passed to each source in turn, so any entries a source adds
            // before returning false remain when the next source fills them.
            if (PopulateWMINetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
            }
            else if (PopulateSNMPNetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
            }
            else if (PopulateNetbiosNetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
            }
            else if (!isEsx && !isMacOrLinuxDevice && RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript(alNACs, alNetAdapters, this.m_ipaddr.ToString(),
                                                 CredentialsConfig.Instance.AgentUserName,
                                                 CredentialsConfig.Instance.AgentPassword,
                                                 logger))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
            }
            else
                PopulateDefaultNetworkInfo();
        }

        /// <summary>
        /// Writes the collected adapter configurations and adapters as two CIM tables, in that
        /// order, with each list converted to an array of rows.
        /// </summary>
        private void CompletePopulateNetwork(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters)
        {
            CimHelper.AddCimDataTable(this.tCims, NetworkAdapterConfigurationKeys.CLASS_NAME,
                                        NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, alNACs.ToArray(), false);

            CimHelper.AddCimDataTable(this.tCims, NetworkAdapterKeys.CLASS_NAME,
                                        NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, alNetAdapters.ToArray(), false);
        }

        private bool PopulateWMINetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters)
        {
            // The && short-circuits, so adapter configurations are read only when adapters
            // succeeded, and WMI counts as a success only when both reads do.
            return PopulateWMINA(ref alNetAdapters) && PopulateWMINAC(ref alNACs);
        }


    }
}
