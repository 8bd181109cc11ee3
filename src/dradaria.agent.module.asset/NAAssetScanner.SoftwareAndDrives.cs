/*
 * Turns the per-query WMI result sets held in wmiResults into CIM record tables for one scanned
 * host, covering installed applications, .NET release values, folder shares, mapped drives, page
 * files, quick-fix patches, video controllers and media access devices. The WMI-reading methods
 * check that wmiScanStatus is Succeeded and that their query key is present, then walk that key's
 * ArrayList of NAProbeResults rows. They build one string dictionary per kept row through
 * CimHelper.AddDataValue and hand the array to CimHelper.AddCimDataTable on the shared tCims
 * collection. Row-level failures are caught and logged so a bad row only drops itself, while an
 * outer catch keeps an error from leaving the method. Media access devices are built in two passes
 * over one shared list, drives first and serial numbers second, with an SNMP path when WMI gives
 * no drives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;


using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.probe;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Prepare data for different tables
    /// </summary>
    public partial class NAAssetScanner
    {

        #region private methods.

        /// <summary>
        /// Builds the "Application" table from the REG_Uninstall rows and returns whether the step
        /// ran. It returns true when the WMI scan succeeded and no exception escaped, even if the
        /// query key is missing or yields no rows. It returns false when the scan did not succeed
        /// or the outer block throws. Rows are filtered, normalised and de-duplicated on display
        /// name, publisher and version before the table is added.
        /// </summary>
        private bool PopulateWMIApplication()
        {
            // ret starts true so that a succeeded scan with no uninstall data still reports
            // success.
            bool ret = true;
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIApplication", m_ScanIP);
                // m_history gathers one tag per preparation step run on this scan, appended in
                // call order.
                m_history += "data_app ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus)
                {
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_Uninstall))
                    {
                        ArrayList alApps = wmiResults[NAWmiProbe.WMI_QUERIES.REG_Uninstall];
                        if (alApps != null)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_Uninstall({1})", m_ScanIP, alApps.Count);
                            List<Dictionary<string, string>> appRecords = new List<Dictionary<string, string>>();
                            // Holds the composite key of every record already added. A second
                            // uninstall entry with the same display name, publisher and version is
                            // skipped even if its install date differs, so the first one seen is
                            // the one kept.
                            List<string> uniqueCimAppKeys = new List<string>();
                            // The foreach casts each untyped ArrayList element to NAProbeResults
                            // in its header, outside the per-row try, so an element of another
                            // type is not handled by the row catch; the outer handler catches it
                            // and the method returns false.
                            foreach (NAProbeResults<string, string> values in alApps)
                            {
                                try
                                {
                                    // An entry with no DisplayName but a ParentDisplayName is
                                    // dropped as a child patch of another product. Any entry for
                                    // which IsNotHotFix returns false is dropped as a hotfix.
                                    // Entries where both names are empty fall through to the
                                    // hotfix test rather than being dropped here.
                                    if (String.IsNullOrEmpty(values["DisplayName"]) && !String.IsNullOrEmpty(values["ParentDisplayName"]))
                                    {
                                        // This is a Parent Patch
                                        if (logger.IsDebugEnabled) logger.DebugFormat("PopulateWMIApplication: DisplayName Missing:({0}). Dropping item", values["Publisher"]);
                                        continue;
                                    }
                                    else if (!IsNotHotFix(values["Publisher"], values["DisplayName"]))
                                    {
                                        // Microsoft applications checking
                                        if (logger.IsDebugEnabled) logger.DebugFormat("PopulateWMIApplication: MS Hotfix detected:({0}). Dropping item", values["DisplayName"]);
                                        continue;
                                    }
                                    
                                    Dictionary<string, string> appFieldValues = new Dictionary<string, string>();
                                    // The uniqueness key is built step by step alongside the field
                                    // values. Only display name, publisher and version vary,
                                    // because the ProductId, LicenseKey, LicenseType and date
                                    // steps append constant text. For DisplayName "Foo", Publisher
                                    // "Acme" and version "1.0" the finished key is
                                    // (Foo)\(Acme)\(1.0))\()\()\().
                                    string cimAppUniqueKey = "(";
                                    
                                    #region Parse DisplayName
                                    // The cleaned name feeds both the stored field and the key, so
                                    // two raw names that clean to the same text are treated as
                                    // duplicates when publisher and version also match.
                                    String displayName = DiscoveryUtil.CleanupApplicationDisplayName(values["DisplayName"], logger);
                                    CimHelper.AddDataValue(appFieldValues, "DisplayName", displayName);
                                    cimAppUniqueKey += displayName + ")\\(";
                                    #endregion

                                    #region Parse Publisher
                                    CimHelper.AddDataValue(appFieldValues, "Publisher", values["Publisher"]);
                                    cimAppUniqueKey += values["Publisher"] + ")\\(";
                                    #endregion

                                    #region Parse DisplayVersion
                                    CimHelper.AddDataValue(appFieldValues, "Version", values["DisplayVersion"]);
                                    cimAppUniqueKey += values["DisplayVersion"] + ")";
                                    #endregion

                                    #region Product ID
                                    // For uninstall entries this method always writes null for
                                    // ProductId, LicenseKey and LicenseType, and each of these
                                    // steps adds only fixed text to the key.
                                    CimHelper.AddDataValue(appFieldValues, "ProductId", null);
                                    cimAppUniqueKey += ")\\(";
                                    #endregion

                                    #region License Key
                                    CimHelper.AddDataValue(appFieldValues, "LicenseKey", null);
                                    cimAppUniqueKey += ")\\(";
                                    #endregion

                                    #region License Type
                                    CimHelper.AddDataValue(appFieldValues, "LicenseType", null);
                                    cimAppUniqueKey += ")\\(";
                                    #endregion

                                    #region Parse Date
                                    // A date that is empty, that FormatTimeString returns null
                                    // for, or that makes it throw is stored as null, and the row
                                    // is still recorded.
                                    string cleanInstallDate = null;
                                    if (!String.IsNullOrEmpty(values["InstallDate"]))
                                    {
                                        try
                                        {
                                            cleanInstallDate = Utility.FormatTimeString(values["InstallDate"]);

                                            if (cleanInstallDate == null)
                                            {
                                                logger.TraceFormat("PopulateWMIApplication: Unrecognized date format found [{0}], ignoring value.", values["InstallDate"]);
                                            }
                                        }
                                        catch
                                        {
                                            cleanInstallDate = null;
                                        }
                                    }
                                    // The install date is written to the record but is not part of
                                    // the uniqueness key.
                                    CimHelper.AddDataValue(appFieldValues, "InstallationDate", cleanInstallDate);
                                    cimAppUniqueKey += ")";
                                    #endregion

                                    #region Add to data table
                                    // The duplicate test is a linear search of the keys seen so
                                    // far. The record and its key are added together so the two
                                    // lists stay in step.
                                    if (!uniqueCimAppKeys.Contains(cimAppUniqueKey))
                                    {
                                        appRecords.Add(appFieldValues);
                                        uniqueCimAppKeys.Add(cimAppUniqueKey);
                                    }
                                    #endregion
                                }
                                catch (Exception e)
                                {
                                    // A failure inside one row, including one raised by the
                                    // cleanup or date helpers, only skips that row, and the loop
                                    // continues with the next.
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, REG_Uninstall, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                            // The table is added whenever the query key exists with a non-null
                            // list, even if every row was dropped and appRecords is empty.
                            CimHelper.AddCimDataTable(tCims, "Application", ApplicationKeys.FIELDS, ApplicationKeys.KEYS, appRecords.ToArray(), false);
                        }
                    }
                }
                else
                {
                    // A scan that did not succeed is the only path that returns false without an
                    // exception.
                    ret = false;
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: REG_Uninstall Exception {1}", m_ScanIP, ee.ToString());
                ret = false;
            }
            if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIApplication return with {1}", m_ScanIP, ret);
            return ret;
        }

        /// <summary>
        /// Returns true only when the key is present and its value is neither null nor empty, so a
        /// blank value counts the same as a missing key.
        /// </summary>
        private bool KeyExists(Dictionary<string, string> dict, string name)
        {
            return dict.ContainsKey(name) && !String.IsNullOrEmpty(dict[name]);
        }

        /// <summary>
        /// Builds the "DotNetVersion" table with one record per REG_DotNetDWORD row. No row is
        /// filtered on its content, and failures are logged rather than reported to the caller.
        /// </summary>
        private void PopulateDotNetVersion()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateDotNetVersion", m_ScanIP);
                m_history += "data_folder ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_DotNetDWORD))
                {
                    ArrayList alDotNetVersions = wmiResults[NAWmiProbe.WMI_QUERIES.REG_DotNetDWORD];
                    if (alDotNetVersions != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_DotNetDWORD({1})", m_ScanIP, alDotNetVersions.Count);
                        List<Dictionary<string, string>> dotNetVersionRecords = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> values in alDotNetVersions)
                        {
                            try
                            {
                                Dictionary<string, string> dotNetVersionFieldValues = new Dictionary<string, string>();
                                // Release is the only value read from each row, and the row yields
                                // a record whether or not Release is empty.
                                CimHelper.AddDataValue(dotNetVersionFieldValues, "DotNetVersionValue", FilterAscii(values["Release"]));
                                dotNetVersionRecords.Add(dotNetVersionFieldValues);
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_CDROMDrive, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        // As with the other tables, an empty record array still produces a table
                        // entry once the query key is present with a non-null list.
                        CimHelper.AddCimDataTable(tCims, "DotNetVersion", DotNetVersionKeys.FIELDS, DotNetVersionKeys.KEYS, dotNetVersionRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateFoldershare Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the "FolderForShare" table from Win32_Share rows, one record per row with Name
        /// stored as ShareName and Path as Path, both passed through FilterAscii. No row is skipped
        /// on content, so a share with an empty path is still recorded.
        /// </summary>
        private void PopulateFoldershare()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateFoldershare", m_ScanIP);
                m_history += "data_folder ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Share))
                {
                    ArrayList alShares = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Share];
                    if (alShares != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Share({1})", m_ScanIP, alShares.Count);
                        List<Dictionary<string, string>> folderRecords = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> values in alShares)
                        {
                            try
                            {
                                Dictionary<string, string> folderFieldValues = new Dictionary<string, string>();
                                CimHelper.AddDataValue(folderFieldValues, "ShareName", FilterAscii(values["Name"]));
                                CimHelper.AddDataValue(folderFieldValues, "Path", FilterAscii(values["Path"]));
                                folderRecords.Add(folderFieldValues);
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_CDROMDrive, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "FolderForShare", FolderForShareKeys.FIELDS, FolderForShareKeys.KEYS, folderRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateFoldershare Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the "MappedDrive" table from network connection rows. Each kept record stores
        /// LocalName as DriveName and RemotePath, both passed through FilterAscii.
        /// </summary>
        private void PopulateMappedDrive()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateMappedDrive", m_ScanIP);
                m_history += "data_Drive ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection))
                {
                    ArrayList alDrives = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection];
                    if (alDrives != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection({1})", m_ScanIP, alDrives.Count);
                        List<Dictionary<string, string>> mappedDriveRecords = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> values in alDrives)
                        {
                            try
                            {
                                // Rows with an empty LocalName are skipped, so a remote path is
                                // never recorded without a drive name.
                                if (!String.IsNullOrEmpty(values["LocalName"]))
                                {
                                    Dictionary<string, string> driveFieldValues = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(driveFieldValues, "DriveName", FilterAscii(values["LocalName"]));
                                    CimHelper.AddDataValue(driveFieldValues, "RemotePath", FilterAscii(values["RemotePath"]));
                                    mappedDriveRecords.Add(driveFieldValues);
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_NetWorkConnection, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "MappedDrive", MappedDriveKeys.FIELDS, MappedDriveKeys.KEYS, mappedDriveRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateMappedDrive Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the "PageFile" table with one record per Win32_PageFile row, storing Name as
        /// FileName together with FileSize.
        /// </summary>
        private void PopulatePagefile()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulatePagefile", m_ScanIP);
                m_history += "data_PF ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PageFile))
                {
                    ArrayList alPagefiles = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PageFile];
                    if (alPagefiles != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PageFile({1})", m_ScanIP, alPagefiles.Count);
                        List<Dictionary<string, string>> pageFileRecords = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> values in alPagefiles)
                        {
                            try
                            {
                                Dictionary<string, string> pageFieldValues = new Dictionary<string, string>();
                                CimHelper.AddDataValue(pageFieldValues, "FileName", values["Name"]);
                                // An empty FileSize string is turned into null, so the record
                                // receives null rather than "" for a missing size. A non-empty
                                // value is passed on unchanged, with no numeric check.
                                string cleanFileSize = values["FileSize"];
                                // Match size to Null for blank value
                                if (String.IsNullOrEmpty(cleanFileSize))
                                {
                                    cleanFileSize = null;
                                }
                                CimHelper.AddDataValue(pageFieldValues, "FileSize", cleanFileSize);
                                pageFileRecords.Add(pageFieldValues);
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, PopulatePagefile, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "PageFile", PageFileKeys.FIELDS, PageFileKeys.KEYS, pageFileRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulatePagefile Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the patch table named by CimPatchOtherKeys.TABLE_NAME from
        /// Win32_QuickFixEngineering rows, using CimPatchOtherKeys.KEYS_PROBE as its keys. Each
        /// kept row is marked "Installed", its description is used as both description and title,
        /// and its Caption goes in the more-info URLs field.
        /// </summary>
        private void PopulatePatchOther()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulatePatchOther", m_ScanIP);
                m_history += "data_patch_other ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_QuickFixEngineering))
                {
                    ArrayList alPatchOthers = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_QuickFixEngineering];
                    if (alPatchOthers != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_QuickFixEngineering({1})", m_ScanIP, alPatchOthers.Count);
                        List<Dictionary<String, String>> patchOtherRecords = new List<Dictionary<String, String>>();
                        // These three are declared outside the loop, but each iteration assigns
                        // all of them before reading them, so no value carries over from the
                        // previous row.
                        String desc = null;
                        String hotFixId = null;
                        String installDateStr = "";
                        foreach (NAProbeResults<String, String> values in alPatchOthers)
                        {
                            try
                            {
                                desc = values["Description"];
                                hotFixId = values["HotFixID"];
                                installDateStr = values["InstallDate"];
                                String installDate = null;
                                // As in the application table, an empty date or one that makes
                                // FormatTimeString throw leaves installDate null.
                                if (!String.IsNullOrEmpty(installDateStr))
                                {
                                    try
                                    {
                                        installDate = Utility.FormatTimeString(installDateStr);
                                    }
                                    catch
                                    {
                                        installDate = null;
                                    }
                                }

                                // The trace is written for any row without a usable date,
                                // including rows whose InstallDate was blank.
                                if (String.IsNullOrEmpty(installDate))
                                {
                                    logger.TraceFormat("PopulateWMIApplication: Unrecognized date format found [{0}], ignoring value.", values["InstallDate"]);
                                }

                                // Appends the hotfix ID to the description when the ID starts with
                                // "KB" (case-sensitive) and the description does not already
                                // contain "(KB". For example, "Security Update" with "KB1234567"
                                // becomes "Security Update (KB1234567)", while a description
                                // already holding "(KB1234567)" is left as it is.
                                if (!String.IsNullOrEmpty(desc) && !String.IsNullOrEmpty(hotFixId) && hotFixId.StartsWith("KB") && !desc.Contains("(KB"))
                                {
                                    desc = String.Format("{0} ({1})", desc, hotFixId);
                                }

                                // A row is kept if it has a description or a hotfix ID. A row with
                                // neither yields no record, whatever its date or caption.
                                if (!String.IsNullOrEmpty(desc) || !String.IsNullOrEmpty(hotFixId))
                                {
                                    Dictionary<String, String> patchOtherFieldValues = new Dictionary<String, String>();
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_DESCRIPTION, desc);
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_KB_ARTICLE_IDS, hotFixId);
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_TITLE, desc);
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_MORE_INFO_URLS, values["Caption"]);
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_INSTALLED_DATE, installDate);
                                    CimHelper.AddDataValue(patchOtherFieldValues, CimPatchOtherKeys.FIELD_INSTALLATION_RESULT, "Installed");
                                    patchOtherRecords.Add(patchOtherFieldValues);
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_QuickFixEngineering, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, CimPatchOtherKeys.TABLE_NAME, CimPatchOtherKeys.FIELDS, CimPatchOtherKeys.KEYS_PROBE, patchOtherRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulatePatchOther Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the "VideoController" table from Win32_VideoController rows. It keeps only
        /// adapters that have both a Name and a Description and whose Name contains neither "Mirror
        /// Driver" nor "video hook driver".
        /// </summary>
        private void PopulateVideoController()
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateVideoController", m_ScanIP);
                m_history += "data_VC ";
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_VideoController))
                {
                    ArrayList alVCs = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_VideoController];
                    if (alVCs != null)
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_VideoController({1})", m_ScanIP, alVCs.Count);
                        List<Dictionary<string, string>> vcRecords = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> values in alVCs)
                        {
                            try
                            {
                                // The Contains tests are case-sensitive, so a name that matches
                                // those phrases only when case is ignored is still kept.
                                if (!String.IsNullOrEmpty(values["Name"]) &&
                                    !values["Name"].Contains("Mirror Driver") &&
                                    !values["Name"].Contains("video hook driver") &&
                                    !String.IsNullOrEmpty(values["Description"]))
                                {
                                    Dictionary<string, string> vcFieldValues = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(vcFieldValues, "VideoControllerID", FilterAscii(values["DeviceID"]));
                                    // Set the adapter RAM to 0 if the value is not available
                                    CimHelper.AddDataValue(vcFieldValues, "AdapterRAM", String.IsNullOrEmpty(values["AdapterRAM"]) ? "0" : values["AdapterRAM"]);
                                    CimHelper.AddDataValue(vcFieldValues, "Name", FilterAscii(values["Name"]));
                                    CimHelper.AddDataValue(vcFieldValues, "Description", FilterAscii(values["Description"]));
                                    vcRecords.Add(vcFieldValues);
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_VideoController, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "VideoController", VideoControllerKeys.FIELDS, VideoControllerKeys.KEYS, vcRecords.ToArray(),false);
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateVideoController Exception {1}", m_ScanIP, ee.ToString());
            }
        }

        /// <summary>
        /// Builds the "MediaAccessDevice" table, preferring WMI data. If PopulateWMIMAD fills
        /// madRecords with at least one drive, serial numbers are merged into those records and the
        /// table is added; otherwise PopulateSNMPMAD is called and madRecords is not used. The
        /// serial pass must run after the drive pass because it only updates records that already
        /// exist.
        /// </summary>
        private void PopulateMediaAccessDevice()
        {
            if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateMediaAccessDevice", m_ScanIP);
            m_history += "data_MAD ";
            List<Dictionary<string, string>> madRecords = new List<Dictionary<string, string>>();
            // PopulateWMIMAD returns false when the WMI scan failed, when no qualifying drive was
            // found, or when an exception escaped its row handlers. Any of these sends control to
            // the SNMP path.
            if (PopulateWMIMAD(ref madRecords))
            {
                PopulateWMIMADSerialNumber(ref madRecords);
                CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, madRecords.ToArray(),false);
            }
            else
            {
                PopulateSNMPMAD();
            }
        }

        /// <summary>
        /// Appends one record per qualifying disk drive and CD-ROM drive to alMADs and returns true
        /// only if the list is non-empty afterwards. Drives whose Capabilities or MediaType fail
        /// IsAsciiOnly are skipped. Because the test is on alMADs.Count, records already in the
        /// list before the call also count. An exception escaping the row handlers returns false
        /// even if records were already appended.
        /// </summary>
        private bool PopulateWMIMAD(ref List<Dictionary<string, string>> alMADs)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIMAD", m_ScanIP);
                if (NAScanEngineStatus.Succeeded == wmiScanStatus)
                {
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive))
                    {
                        ArrayList alDiskDrives = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive];
                        if (alDiskDrives != null)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive({1})", m_ScanIP, alDiskDrives.Count);
                            foreach (NAProbeResults<string, string> values in alDiskDrives)
                            {
                                try
                                {
                                    if (IsAsciiOnly(values["Capabilities"]) &&
                                        IsAsciiOnly(values["MediaType"]))
                                    {
                                        Dictionary<string, string> madFieldValues = new Dictionary<string, string>();
                                        // UniqueID holds the FilterAscii form of DeviceID, and
                                        // PopulateWMIMADSerialNumber later matches physical-media
                                        // tags against this filtered value, not against the raw
                                        // DeviceID.
                                        CimHelper.AddDataValue(madFieldValues, "UniqueID", FilterAscii(values["DeviceID"]));
                                        CimHelper.AddDataValue(madFieldValues, "Capabilities", values["Capabilities"]);
                                        // Set the media capacity to 0 if the value is not available
                                        CimHelper.AddDataValue(madFieldValues, "Capacity", String.IsNullOrEmpty(values["Size"]) ? "0" : values["Size"]);
                                        CimHelper.AddDataValue(madFieldValues, "Model", values["Model"]);
                                        CimHelper.AddDataValue(madFieldValues, "MediaType", values["MediaType"]);
                                        // Add media type
                                        alMADs.Add(madFieldValues);
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_DiskDrive, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }
                    }
                    // CD-ROM rows are read whether or not the disk-drive query was present, and
                    // they are appended after all disk drives. Their records carry no Model field.
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive))
                    {
                        ArrayList alCdromDrives = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive];
                        if (alCdromDrives != null)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive({1})", m_ScanIP, alCdromDrives.Count);
                            foreach (NAProbeResults<string, string> values in alCdromDrives)
                            {
                                try
                                {
                                    if (IsAsciiOnly(values["Capabilities"]) &&
                                        IsAsciiOnly(values["MediaType"]))
                                    {
                                        Dictionary<string, string> madFieldValues = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(madFieldValues, "UniqueID", FilterAscii(values["DeviceID"]));
                                        CimHelper.AddDataValue(madFieldValues, "Capabilities", values["Capabilities"]);
                                        // Set the media capacity to 0 if the value is not available
                                        CimHelper.AddDataValue(madFieldValues, "Capacity", String.IsNullOrEmpty(values["Size"]) ? "0" : values["Size"]);
                                        CimHelper.AddDataValue(madFieldValues, "MediaType", values["MediaType"]);
                                        // Add media type
                                        alMADs.Add(madFieldValues);
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_CDROMDrive, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }
                    }
                    // Reached only on a succeeded scan. A failed scan, or one in which neither
                    // query added a record, falls through to return false.
                    if (alMADs.Count > 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIMAD Exception {1}", m_ScanIP, ee.ToString());
            }
            return false;
        }


        /// <summary>
        /// Adds a SerialNumber field to existing media records from Win32_PhysicalMedia rows,
        /// matching each row's Tag against a record's UniqueID by exact, case-sensitive string
        /// equality. Rows missing a Tag or SerialNumber are skipped, and an unmatched tag creates
        /// no new record.
        /// </summary>
        private void PopulateWMIMADSerialNumber(ref List<Dictionary<string, string>> alMADs)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIMADSerialNumber", m_ScanIP);
                if (NAScanEngineStatus.Succeeded == wmiScanStatus)
                {
                    if (wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia))
                    {
                        ArrayList madSerialNumbers = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia];
                        if (madSerialNumbers != null)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMedia({1})", m_ScanIP, madSerialNumbers.Count);
                            foreach (NAProbeResults<string, string> probeResult in madSerialNumbers)
                            {
                                try
                                {

                                    string tag = probeResult["Tag"];
                                    if (String.IsNullOrEmpty(tag) || String.IsNullOrEmpty(probeResult["SerialNumber"]))
                                    {
                                        continue;
                                    }
                                    // The search stops at the first record whose UniqueID equals
                                    // the tag, whether or not that record then gets a serial
                                    // number, so a later record with the same UniqueID is never
                                    // updated by this row.
                                    for (int i = 0; i < alMADs.Count; ++i)
                                    {
                                        Dictionary<string, string> madValues = alMADs[i];
                                        string deviceId = CimHelper.FindDataValue(madValues, "UniqueID");
                                        if (deviceId.Equals(tag))
                                        {
                                            // Retrieve current serial number field
                                            string currentSerialNumber = CimHelper.FindDataValue(madValues, "SerialNumber");
                                            // A non-empty serial already on the record is never
                                            // overwritten, and the current physical-media row is
                                            // then ignored.
                                            if (!string.IsNullOrEmpty(currentSerialNumber))
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                // Retrieve current serial number field from WMI
                                                CimHelper.AddDataValue(alMADs[i], "SerialNumber", probeResult["SerialNumber"]);
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Row errors here are logged at error level, unlike the
                                    // debug-level logging of the other row handlers, and they skip
                                    // only that physical-media row.
                                    if (logger.IsErrorEnabled) logger.ErrorFormat("{0} PrepareData, WMI_QUERIES.WQL_Win32_PhysicalMedia, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ee)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateWMIMADSerialNumber Exception {1}", m_ScanIP, ee.ToString());
            }
        }
        #endregion
    }
}
