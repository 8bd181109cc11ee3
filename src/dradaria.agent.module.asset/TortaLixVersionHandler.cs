/*
 * Fills asset-discovery dictionaries from WMI probe results, but only when the framework's
 * appliance version is not older than this module's assembly version. Each public IfPossible
 * method calls IsOldFramework and then either logs a skip or passes its arguments unchanged to a
 * private populate method. A populate method looks up one query's result list in the WMI result
 * map, walks its rows, and copies non-empty fields into the caller's dictionary through
 * CimHelper.AddDataValue. The public methods catch and log failures instead of throwing, and every
 * log call first checks that the logger is not null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using dradaria.agent.framework;
using dradaria.agent.probe;
using System.Reflection;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Holds no state, so the version check is repeated on every IfPossible call rather than
    /// cached.
    /// </summary>
    public class TortaLixVersionHandler
    {
        /// <summary>
        /// Reads the version of the assembly that contains this type, and returns null after
        /// logging if that lookup throws.
        /// </summary>
        private Version GetAssemblyVersion(IAgentLog logger)
        {
            Version vModule = null;
            try
            {
                Assembly assembly = typeof(TortaLixVersionHandler).Assembly;
                vModule = assembly.GetName().Version;
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error trying to get TortaLix Version  {0} ", e);
                }
            }

            return vModule;
        }

        /// <summary>
        /// Returns true only when the appliance version is strictly lower than the module version.
        /// For example, appliance 2.1 against module 2.3 returns true and the data is skipped,
        /// while 2.3 against 2.3 or 2.4 against 2.3 returns false.
        /// </summary>
        private Boolean IsOldFramework(IAgentLog logger)
        {
            try
            {
                // The Version constructor throws on a null or malformed appliance string; the
                // catch below then logs it and the method returns false, so population still runs.
                Version vFramwork = new Version(ApplianceConfig.Instance.ApplianceVersion);
                Version vModule = GetAssemblyVersion(logger);
                if (logger != null)
                {
                    logger.DebugFormat("vModule [{0}] vFramework [{1}] ", vModule, vFramwork);
                }
                if (vFramwork < vModule)
                {
                    if (logger != null)
                    {
                        logger.InfoFormat("Detected framwork < Module version");
                    }
                    return true;
                }
                else
                {
                    // This branch is reached for both equal and newer framework versions, even
                    // though the message only mentions equality.
                    if (logger != null)
                    {
                        logger.InfoFormat("Detected framwork == Module version");
                    }
                }

            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("[{0}] ", e);
                }
            }

            // False is reached both after a successful check and after any exception, so a failed
            // check never blocks population.
            return false;
        }

        /// <summary>
        /// The dictionary is taken by ref, but this method only adds entries through AddDataValue
        /// and never replaces the reference.
        /// </summary>
        private void PopulateProductNumber(Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList> wmiResults, ref Dictionary<string, string> theComputerData, string m_ScanIP, IAgentLog logger)
        {
            if (logger != null)
            {
                logger.DebugFormat("{0} PrepareData:Executing VersionHandler PopulateProductNumber )", m_ScanIP);
            }

            // A null map, a missing query key or a null list all end the method quietly, leaving
            // the dictionary unchanged.
            if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_MS_SystemInfomration))
            {
                ArrayList computerList = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_MS_SystemInfomration];
                if (computerList != null)
                {
                    if (logger != null)
                    {
                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_MS_SystemInfomration({1})", m_ScanIP, computerList.Count);
                    }
                    // The foreach casts each row to NAProbeResults; a row of another type throws
                    // outside the per-row try and is caught by the caller's handler, which stops
                    // the remaining rows.
                    foreach (NAProbeResults<string, string> computerItem in computerList)
                    {
                        // The per-row try means a row whose field lookup throws is logged at debug
                        // level, and later rows are still processed.
                        try
                        {
                            // Only a non-empty SystemSKU is stored. With several rows, each
                            // non-empty SKU is passed to AddDataValue under the same
                            // "productnumber" key.
                            if (!string.IsNullOrEmpty(computerItem["SystemSKU"]))
                                CimHelper.AddDataValue(theComputerData, "productnumber", computerItem["SystemSKU"]);
                            else
                            {
                                if (logger != null)
                                {
                                    logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration,SystemSKU null/empty", m_ScanIP);
                                }

                            }

                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.DebugFormat("{0} PrepareData, WQL_MS_SystemInfomration, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }

                }
            }

        }

        /// <summary>
        /// syntax : 
        /// function_name[IfPossible] 
        /// localised functions checks if Framework===Module
        /// if yes it allow to go further
        /// Example :
        /// PopulateProductNumberIfPossible
        /// PopulateProductNumber </summary>
        public void PopulateProductNumberIfPossible(Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList> wmiResults, ref Dictionary<string, string> theComputerData, string m_ScanIP, IAgentLog logger)
        {
            // This catch covers the version check and the whole populate call, so errors that
            // escape the per-row handlers are logged here.
            try
            {
                // populate productnumber
                if (IsOldFramework(logger))
                {
                    if (logger != null)
                    {
                        logger.DebugFormat("{0} PrepareData, Skipping PopulateproductNumber", m_ScanIP);
                    }
                }
                else
                {
                    PopulateProductNumber(wmiResults, ref theComputerData, m_ScanIP, logger);
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("{0} PrepareData, WQL_MS_SystemInfomration, Exception: {1}", m_ScanIP, e.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the same lookup-and-iterate pattern as PopulateProductNumber, but over the network
        /// adapter query and the adapter dictionary.
        /// </summary>
        private void PopulatePNPDeviceID(Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList> wmiResults, ref Dictionary<string, string> networkAdapterData, string m_ScanIP, IAgentLog logger)
        {
            if (logger != null)
            {
                logger.DebugFormat("{0} PrepareData:Executing VersionHandler PopulatePNPDeviceID )", m_ScanIP);
            }
            if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter))
            {
                ArrayList netAdapterList = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter];
                if (netAdapterList != null)
                {
                    if (logger != null)
                    {
                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter({1})", m_ScanIP, netAdapterList.Count);
                    }
                    // As with the system-info rows, the cast to NAProbeResults happens outside the
                    // per-row try.
                    foreach (NAProbeResults<string, string> netAdapterItem in netAdapterList)
                    {
                        try
                        {
                            // Manufacturer and PNPDeviceID are checked independently, so a row
                            // with only one of them still contributes that value.
                            if (!string.IsNullOrEmpty(netAdapterItem["Manufacturer"]))
                                CimHelper.AddDataValue(networkAdapterData, "Description", netAdapterItem["Manufacturer"]);
                            else
                            {
                                if (logger != null)
                                {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter,Manufacturer null/empty", m_ScanIP);
                                }

                            }
                            // PNPDeviceID is passed under the same "Description" key as
                            // Manufacturer, after it. The resulting entry depends on how
                            // AddDataValue treats a key that is already present.
                            if (!string.IsNullOrEmpty(netAdapterItem["PNPDeviceID"]))
                                CimHelper.AddDataValue(networkAdapterData, "Description", netAdapterItem["PNPDeviceID"]);
                            else
                            {
                                if (logger != null)
                                {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter,PNPDeviceID null/empty", m_ScanIP);
                                }

                            }

                        }
                        catch (Exception e)
                        {
                            if (logger != null)
                            {
                                logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// syntax : 
        /// function_name[IfPossible] 
        /// localised functions checks if Framework===Module
        /// if yes it allow to go further
        /// Example :
        /// PopulatePNPDeviceIDIfPossible
        /// PopulatePNPDeviceID </summary>
        public void PopulatePNPDeviceIDIfPossible(Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList> wmiResults, ref Dictionary<string, string> networkAdapterData, string m_ScanIP, IAgentLog logger)
        {
            // Follows the same gate as PopulateProductNumberIfPossible. Its error message reuses
            // the system-info query name even though this path reads network adapter data.
            try
            {
                if (IsOldFramework(logger))
                {
                    if (logger != null)
                    {
                        logger.DebugFormat("{0} PrepareData, Skipping PopulatePNPDeviceID", m_ScanIP);
                    }
                }
                else
                {
                    PopulatePNPDeviceID(wmiResults, ref networkAdapterData, m_ScanIP, logger);
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("{0} PrepareData, WQL_MS_SystemInfomration, Exception: {1}", m_ScanIP, e.ToString());
                }
            }
        }

    }
}
