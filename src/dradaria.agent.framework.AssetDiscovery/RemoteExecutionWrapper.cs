/*
 * Runs WQL queries against a remote Windows host in the CIMV2 namespace, with the given account,
 * and copies chosen columns into dictionaries and lists that the caller supplies. Each public
 * method builds one query and sends it through Run, or through First, which keeps only the first
 * row. It then fills the caller's collections in place rather than returning new ones. Run logs
 * any connection or query error at debug level and returns null. A failure therefore shows up as a
 * false return or an untouched dictionary, never as an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.probe;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// The discovery scripts run on a remote Windows device as that user. They are run through WMI: each
    /// reads the WMI classes that hold what its script reports (the host name, the OS, the IP configuration).
    /// </summary>
    public static class RemoteExecutionWrapper
    {
        public static void ExecuteOSDiscoveryScript(Dictionary<string, string> osInfo, string ip, string userName, string password, IAgentLog logger)
        {
            NAProbeResults<string, string> os = First(ip, userName, password, "SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem", logger);
            // An empty Caption counts as no answer, and then osInfo gets none of the three values.
            if (os != null && !string.IsNullOrEmpty(os["Caption"]))
            {
                CimHelper.AddDataValue(osInfo, CimHelper.REPORTEDOS, os["Caption"]);
                CimHelper.AddDataValue(osInfo, CimHelper.VERSION, os["Version"]);
                CimHelper.AddDataValue(osInfo, CimHelper.OSARCHITECTURE, os["OSArchitecture"]);
            }
        }

        public static bool ExecuteNetworkDiscoveryScript(List<Dictionary<string, string>> nacs, List<Dictionary<string, string>> adapters, string ip, string userName, string password, IAgentLog logger)
        {
            ArrayList rows = Run(ip, userName, password, "SELECT Index, Description, MACAddress, IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", logger);
            if (rows == null)
                return false;
            foreach (NAProbeResults<string, string> row in rows)
            {
                // An adapter without a MAC is skipped entirely, adding neither an adapter entry
                // nor an address entry.
                if (string.IsNullOrEmpty(row["MACAddress"]))
                    continue;
                Dictionary<string, string> adapter = new Dictionary<string, string>();
                CimHelper.AddDataValue(adapter, "AdapterID", row["Index"]);
                // The MAC is lowercased here and for each address entry below, so both lists hold
                // it in the same form.
                CimHelper.AddDataValue(adapter, "MACAddress", row["MACAddress"].ToLower());
                CimHelper.AddDataValue(adapter, "Description", row["Description"]);
                adapters.Add(adapter);
                foreach (string address in row["IPAddress"].Split(','))
                {
                    // A colon marks an IPv6 address, and IPv6 addresses are left out.
                    if (address.IndexOf(':') >= 0)
                        continue;
                    Dictionary<string, string> nac = new Dictionary<string, string>();
                    CimHelper.AddDataValue(nac, "Description", row["Description"]);
                    CimHelper.AddDataValue(nac, "MACAddress", row["MACAddress"].ToLower());
                    CimHelper.AddDataValue(nac, "IPAddresses", address);
                    nacs.Add(nac);
                }
            }
            // This counts everything in adapters, including entries the caller put in before the
            // call.
            return adapters.Count > 0;
        }

        public static bool ExecuteHostnameDiscoveryScript(Dictionary<string, string> result, string ip, string userName, string password, IAgentLog logger)
        {
            NAProbeResults<string, string> computer = First(ip, userName, password, "SELECT Name FROM Win32_ComputerSystem", logger);
            if (computer == null || string.IsNullOrEmpty(computer["Name"]))
                return false;
            // Overwrites any Hostname already in the dictionary.
            result["Hostname"] = computer["Name"];
            return true;
        }

        private static ArrayList Run(string ip, string userName, string password, string wql, IAgentLog logger)
        {
            try
            {
                return NAWmiProbe.Query(NAWmiProbe.Scope(ip, userName, password, NAWmiProbe.CIMV2), wql);
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} discovery script [{1}] failed: {2}", ip, wql, e.Message);
                return null;
            }
        }

        private static NAProbeResults<string, string> First(string ip, string userName, string password, string wql, IAgentLog logger)
        {
            ArrayList rows = Run(ip, userName, password, wql, logger);
            // A failed query and an empty result both give null, so callers can't tell them apart.
            return rows == null || rows.Count == 0 ? null : (NAProbeResults<string, string>)rows[0];
        }
    }
}
