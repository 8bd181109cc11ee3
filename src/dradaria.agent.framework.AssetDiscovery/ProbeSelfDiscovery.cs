/*
 * Builds an asset record for the local machine from Environment and IPGlobalProperties. It
 * produces a ComputerSystem table with the machine name, domain and system type, and an
 * OperatingSystem table from Environment.OSVersion. GetAddress picks the scan address from the
 * network interfaces, and the caller's key/value pairs are passed through unchanged. The logger
 * given to the constructor is used for one debug line per scan.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Describes the probe machine itself for the job "Probe Tag Discovery", from what it knows of itself without WMI.
    /// </summary>
    public class ProbeSelfDiscovery
    {
        private readonly IAgentLog m_logger;

        public ProbeSelfDiscovery(IAgentLog logger)
        {
            m_logger = logger;
        }

        public T_AssetData DoSelfDiscoveryScan(List<T_KeyValuePair> keyValuePairs)
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            // The host name comes from Environment.MachineName while the FQDN is built from
            // IPGlobalProperties.HostName, so the two may differ.
            string hostName = Environment.MachineName;
            // Linux reports "(none)" when the machine has no domain.
            string domain = properties.DomainName == "(none)" ? string.Empty : properties.DomainName;
            // With host name h and domain d the FQDN is "h.d"; with no domain it is the bare host
            // name.
            string fqdn = string.IsNullOrEmpty(domain) ? properties.HostName : properties.HostName + "." + domain;
            string address = GetAddress();
            m_logger.DebugFormat("ProbeSelfDiscovery: host [{0}] address [{1}] FQDN [{2}]", hostName, address, fqdn);

            List<T_CimData> cims = new List<T_CimData>();
            Dictionary<string, string> computer = new Dictionary<string, string>();
            CimHelper.AddDataValue(computer, "NetbiosName", hostName);
            CimHelper.AddDataValue(computer, "Domain", domain);
            // Only NetbiosName, Domain and SystemType are set, so AddCimDataTable leaves every
            // other ComputerSystem column empty.
            CimHelper.AddDataValue(computer, "SystemType", Environment.Is64BitOperatingSystem ? "x64-based PC" : "X86-based PC");
            CimHelper.AddCimDataTable(cims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computer);

            OperatingSystem os = Environment.OSVersion;
            Dictionary<string, string> osData = new Dictionary<string, string>();
            // The four OS values are keyed by CimHelper's constants so that they line up with
            // OperatingSystemKeys.FIELDS; the remaining columns stay empty.
            CimHelper.AddDataValue(osData, CimHelper.REPORTEDOS, os.VersionString);
            CimHelper.AddDataValue(osData, CimHelper.VERSION, os.Version.ToString());
            CimHelper.AddDataValue(osData, CimHelper.CSDVERSION, os.ServicePack);
            CimHelper.AddDataValue(osData, CimHelper.OSARCHITECTURE, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            CimHelper.AddCimDataTable(cims, OperatingSystemKeys.CLASS_NAME, OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, osData);

            // A null pair list becomes a null array, which OutputAssetData skips.
            return CimHelper.CreateRemoteAssetData(hostName, address, fqdn, cims.ToArray(), keyValuePairs == null ? null : keyValuePairs.ToArray());
        }

        /// <summary>
        /// The first IPv4 address of a working network interface other than loopback, else the loopback address.
        /// </summary>
        private static string GetAddress()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                        return unicast.Address.ToString();
                }
            }
            return IPAddress.Loopback.ToString();
        }
    }
}
