/*
 * Collects a device's inventory over WMI, either on this machine or remotely with a connection's
 * credentials, into a dictionary keyed by WMI_QUERIES. Scan first connects to root\cimv2 to see
 * whether the device answers at all. It then runs every WQL of QUERIES through TryQuery and Query,
 * tries the Hyper-V namespaces in order and remembers the one that answered, and reads registry
 * values with ReadRegistry and CallRegistry. Query and ReadRegistry both build ArrayLists of
 * NAProbeResults rows keyed by property or value name, with each value turned to text by ToText.
 * The two precheck methods test WQL and registry access on their own. getDiscoveredHyperVNameSpace
 * is meaningful only after a Scan.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;
using log4net;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Describes a Windows device through WMI: each WMI_QUERIES member is a WQL query or a registry read
    /// through WMI's registry provider StdRegProv, answered with one row per instance or registry key.
    /// A row holds every property asked for as text: NULL as "", arrays comma-joined, dates as WMI gives them (DMTF).
    /// </summary>
    public class NAWmiProbe
    {
        /// <summary>
        /// Each member is filled by exactly one table: WQL_MSVM_ComputerSystem by HYPERV_QUERIES,
        /// WQL_Win32_Product and the REG_ members by REGISTRY_READS, and every other member by
        /// QUERIES. So the prefix doesn't always name the source, and a member appears in Scan's
        /// results only when its source answered.
        /// </summary>
        public enum WMI_QUERIES
        {
            REG_DotNetDWORD, REG_LicenseInfo, REG_NcTag_AgentFileLocation, REG_NcTag_ProbeFileLocation, REG_NcentralAssetTag, REG_Uninstall,
            WQL_MSVM_ComputerSystem, WQL_MS_SystemInfomration, WQL_NcentralAssetTag, WQL_Params_ProcessorArch, WQL_Win32_ApplicationPool,
            WQL_Win32_BIOS, WQL_Win32_BaseBoard, WQL_Win32_Battery, WQL_Win32_CDROMDrive, WQL_Win32_ComputerSystem, WQL_Win32_ComputerSystemProduct,
            WQL_Win32_DiskDrive, WQL_Win32_IP4RouteTable, WQL_Win32_LogicalDisk, WQL_Win32_NetWorkConnection, WQL_Win32_NetworkAdapter,
            WQL_Win32_NetworkAdapterConfiguration, WQL_Win32_OperatingSystem, WQL_Win32_OperatingSystem_Caption, WQL_Win32_OperatingSystem_FULL,
            WQL_Win32_PageFile, WQL_Win32_PhysicalMedia, WQL_Win32_PhysicalMemory, WQL_Win32_PhysicalMemory2, WQL_Win32_PhysicalMemoryArray,
            WQL_Win32_PortableBattery, WQL_Win32_Printer, WQL_Win32_Processor, WQL_Win32_Product, WQL_Win32_QuickFixEngineering,
            WQL_Win32_ServerFeature, WQL_Win32_Service, WQL_Win32_Share, WQL_Win32_SystemEnclosure, WQL_Win32_USBController,
            WQL_Win32_VideoController, WQL_Win32_WebService
        }

        /// <summary>
        /// Scan connects to this namespace first, and a failure there is the only thing that makes
        /// Scan return false.
        /// </summary>
        internal const string CIMV2 = @"root\cimv2";
        /// <summary>
        /// StdRegProv lives in this namespace, so every registry read and the registry precheck go
        /// through it.
        /// </summary>
        private const string REGISTRY_NAMESPACE = @"root\default";
        /// <summary>
        /// The predefined handle of HKEY_LOCAL_MACHINE, which StdRegProv takes as hDefKey;
        /// CallRegistry passes it on every call, so no other hive is read.
        /// </summary>
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NAWmiProbe)));

        // Namespace and WQL of each member asked by query.
        private static readonly Dictionary<WMI_QUERIES, string[]> QUERIES = new Dictionary<WMI_QUERIES, string[]>
        {
            { WMI_QUERIES.WQL_Win32_ComputerSystem, new[] { CIMV2, "SELECT Domain, Manufacturer, Model, Name, SystemType FROM Win32_ComputerSystem" } },
            { WMI_QUERIES.WQL_Win32_ComputerSystemProduct, new[] { CIMV2, "SELECT IdentifyingNumber, UUID FROM Win32_ComputerSystemProduct" } },
            { WMI_QUERIES.WQL_Win32_SystemEnclosure, new[] { CIMV2, "SELECT ChassisTypes, SerialNumber FROM Win32_SystemEnclosure" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMemory2, new[] { CIMV2, "SELECT DeviceLocator, PartNumber, SerialNumber, MemoryType, SMBIOSMemoryType, Manufacturer, Capacity, Speed FROM Win32_PhysicalMemory" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMemory, new[] { CIMV2, "SELECT DeviceLocator, PartNumber, SerialNumber, MemoryType, Manufacturer, Capacity, Speed FROM Win32_PhysicalMemory" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMemoryArray, new[] { CIMV2, "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray" } },
            { WMI_QUERIES.WQL_MS_SystemInfomration, new[] { @"root\wmi", "SELECT SystemSKU FROM MS_SystemInformation" } },
            { WMI_QUERIES.WQL_Win32_OperatingSystem_FULL, new[] { CIMV2, "SELECT Caption, InstallDate, LocalDateTime, OSArchitecture, CSDVersion, ServicePackMajorVersion, ServicePackMinorVersion, SerialNumber, Version, OSType, OperatingSystemSKU, OSProductSuite, OtherTypeDescription, SuiteMask, Manufacturer, ProductType, LastBootUpTime FROM Win32_OperatingSystem" } },
            { WMI_QUERIES.WQL_Win32_OperatingSystem, new[] { CIMV2, "SELECT Caption, InstallDate, LocalDateTime, CSDVersion, ServicePackMajorVersion, ServicePackMinorVersion, SerialNumber, Version, OSType, Manufacturer, ProductType, LastBootUpTime FROM Win32_OperatingSystem" } },
            // The licence of Windows: its description names the channel, the partial key is kept by the licensing service.
            { WMI_QUERIES.WQL_Win32_OperatingSystem_Caption, new[] { CIMV2, "SELECT Description, PartialProductKey FROM SoftwareLicensingProduct WHERE LicenseStatus = 1" } },
            { WMI_QUERIES.WQL_Params_ProcessorArch, new[] { CIMV2, "SELECT VariableValue FROM Win32_Environment WHERE Name = 'PROCESSOR_ARCHITECTURE'" } },
            { WMI_QUERIES.WQL_Win32_NetworkAdapter, new[] { CIMV2, "SELECT Description, MACAddress, DeviceID, Manufacturer, PNPDeviceID FROM Win32_NetworkAdapter" } },
            { WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration, new[] { CIMV2, "SELECT MACAddress, Description, IPAddress, DefaultIPGateway, DHCPServer, DNSServerSearchOrder FROM Win32_NetworkAdapterConfiguration" } },
            { WMI_QUERIES.WQL_Win32_Processor, new[] { CIMV2, "SELECT SocketDesignation, ProcessorId, DeviceID, MaxClockSpeed, Description, Name, NumberOfCores, ProcessorType FROM Win32_Processor" } },
            { WMI_QUERIES.WQL_Win32_Share, new[] { CIMV2, "SELECT Name, Path FROM Win32_Share" } },
            { WMI_QUERIES.WQL_Win32_NetWorkConnection, new[] { CIMV2, "SELECT LocalName, RemotePath FROM Win32_NetworkConnection" } },
            { WMI_QUERIES.WQL_Win32_PageFile, new[] { CIMV2, "SELECT Name, FileSize FROM Win32_PageFile" } },
            { WMI_QUERIES.WQL_Win32_QuickFixEngineering, new[] { CIMV2, "SELECT Description, HotFixID, InstallDate, Caption FROM Win32_QuickFixEngineering" } },
            { WMI_QUERIES.WQL_Win32_VideoController, new[] { CIMV2, "SELECT Name, Description, DeviceID, AdapterRAM FROM Win32_VideoController" } },
            { WMI_QUERIES.WQL_Win32_DiskDrive, new[] { CIMV2, "SELECT Capabilities, MediaType, DeviceID, Size, Model FROM Win32_DiskDrive" } },
            { WMI_QUERIES.WQL_Win32_CDROMDrive, new[] { CIMV2, "SELECT Capabilities, MediaType, DeviceID, Size FROM Win32_CDROMDrive" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMedia, new[] { CIMV2, "SELECT Tag, SerialNumber FROM Win32_PhysicalMedia" } },
            { WMI_QUERIES.WQL_Win32_LogicalDisk, new[] { CIMV2, "SELECT DeviceID, Size, ProviderName, DriveType FROM Win32_LogicalDisk" } },
            { WMI_QUERIES.WQL_Win32_Service, new[] { CIMV2, "SELECT Name, PathName, StartMode, StartName, Caption FROM Win32_Service" } },
            { WMI_QUERIES.WQL_Win32_Battery, new[] { CIMV2, "SELECT DeviceID, Name, Description, Chemistry, DesignVoltage, DesignCapacity FROM Win32_Battery" } },
            { WMI_QUERIES.WQL_Win32_PortableBattery, new[] { CIMV2, "SELECT DeviceID, Name, Description, Chemistry, DesignVoltage, DesignCapacity, Location, Manufacturer, ManufactureDate FROM Win32_PortableBattery" } },
            { WMI_QUERIES.WQL_Win32_BaseBoard, new[] { CIMV2, "SELECT Manufacturer, Product, Version, SerialNumber FROM Win32_BaseBoard" } },
            { WMI_QUERIES.WQL_Win32_USBController, new[] { CIMV2, "SELECT Caption, Manufacturer, Status FROM Win32_USBController" } },
            { WMI_QUERIES.WQL_Win32_Printer, new[] { CIMV2, "SELECT DriverName, Name, PortName, Default FROM Win32_Printer" } },
            { WMI_QUERIES.WQL_Win32_BIOS, new[] { CIMV2, "SELECT CurrentLanguage, Manufacturer, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, SMBIOSMajorVersion, SMBIOSMinorVersion FROM Win32_BIOS" } },
            { WMI_QUERIES.WQL_Win32_ServerFeature, new[] { CIMV2, "SELECT Name, ID, ParentID FROM Win32_ServerFeature" } },
            // The OS architecture is all the SQL instance lookup reads of this member.
            { WMI_QUERIES.WQL_Win32_IP4RouteTable, new[] { CIMV2, "SELECT OSArchitecture FROM Win32_OperatingSystem" } },
            // IIS application pools and web sites, from their performance classes.
            { WMI_QUERIES.WQL_Win32_ApplicationPool, new[] { CIMV2, "SELECT Name, CurrentApplicationPoolState FROM Win32_PerfFormattedData_APPPOOLCountersProvider_APPPOOLWAS" } },
            { WMI_QUERIES.WQL_Win32_WebService, new[] { CIMV2, "SELECT Name, Description FROM Win32_PerfFormattedData_W3SVC_WebService" } },
            { WMI_QUERIES.WQL_NcentralAssetTag, new[] { CIMV2, "SELECT Id, UUID FROM NcentralAssetTag" } }
        };

        // Hyper-V guests: the namespace of Windows Server 2012 and later first, then the older one.
        private static readonly string[][] HYPERV_QUERIES =
        {
            new[] { @"root\virtualization\v2", "SELECT Caption, ElementName, ProcessID, InstallDate, EnabledState, StatusDescriptions, OnTimeInMilliseconds FROM Msvm_ComputerSystem" },
            new[] { @"root\virtualization", "SELECT Caption, ElementName, ProcessID, InstallDate, EnabledState, StatusDescriptions FROM Msvm_ComputerSystem" }
        };

        // HKEY_LOCAL_MACHINE key and value names of each member read from the registry.
        private static readonly Dictionary<WMI_QUERIES, string[]> REGISTRY_READS = new Dictionary<WMI_QUERIES, string[]>
        {
            { WMI_QUERIES.REG_DotNetDWORD, new[] { @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release" } },
            { WMI_QUERIES.REG_LicenseInfo, new[] { @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DigitalProductId" } },
            { WMI_QUERIES.REG_NcentralAssetTag, new[] { @"SOFTWARE\NcentralAsset", "NcentralAssetTag" } },
            { WMI_QUERIES.REG_NcTag_AgentFileLocation, new[] { @"SOFTWARE\NcentralAgent", "WorkingDir" } },
            { WMI_QUERIES.REG_NcTag_ProbeFileLocation, new[] { @"SOFTWARE\NcentralProbe", "WorkingDir" } },
            // One row per subkey of the Uninstall key.
            { WMI_QUERIES.REG_Uninstall, new[] { UNINSTALL + @"\*", "DisplayName", "ParentDisplayName", "Publisher", "DisplayVersion", "InstallDate" } },
            // Installed products as the TeamViewer lookup reads them: the Uninstall entries' names.
            { WMI_QUERIES.WQL_Win32_Product, new[] { UNINSTALL + @"\*", "DisplayName", "DisplayVersion", "InstallLocation" } }
        };

        // StdRegProv getter and its out-parameter for each registry value type of EnumValues.
        private static readonly Dictionary<int, string[]> GETTERS = new Dictionary<int, string[]>
        {
            { 1, new[] { "GetStringValue", "sValue" } },
            { 2, new[] { "GetExpandedStringValue", "sValue" } },
            { 3, new[] { "GetBinaryValue", "uValue" } },
            { 4, new[] { "GetDWORDValue", "uValue" } },
            { 7, new[] { "GetMultiStringValue", "sValue" } }
        };

        /// <summary>
        /// Fixed at construction; when false, Scope ignores the connection and ip and talks to the
        /// local machine.
        /// </summary>
        private readonly bool m_remote;
        /// <summary>
        /// Written only by Scan: reset to "" at each start, then set to the Hyper-V namespace that
        /// answered.
        /// </summary>
        private string m_hyperVNameSpace = string.Empty;

        /// <summary>
        /// remote: connect to the device with the connection's credentials; else to this machine as the agent runs.
        /// </summary>
        public NAWmiProbe(bool remote)
        {
            m_remote = remote;
        }

        /// <summary>
        /// Runs every query and registry read; a member the device doesn't answer is left out.
        /// False when the device refuses the connection or the credentials.
        /// </summary>
        public bool Scan(WMIConnection connection, IPAddress ip, ref Dictionary<WMI_QUERIES, ArrayList> results)
        {
            // A caller may pass null and get a fresh dictionary back through ref. A dictionary
            // passed in keeps its entries, and a member that fails in this scan keeps any older
            // row list.
            if (results == null)
            {
                results = new Dictionary<WMI_QUERIES, ArrayList>();
            }
            try
            {
                // Connecting up front separates an unreachable device or refused credentials
                // (return false) from single queries that fail later, which only drop their own
                // member.
                Scope(connection, ip, CIMV2).Connect();
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} WMI connection failed: {1}", ip, e.Message);
                return false;
            }

            // Each query gets its own scope built from its namespace. TryQuery turns any exception
            // into null, so a class the device lacks costs only that member.
            foreach (KeyValuePair<WMI_QUERIES, string[]> query in QUERIES)
            {
                ArrayList rows = TryQuery(Scope(connection, ip, query.Value[0]), query.Value[1]);
                if (rows != null)
                {
                    results[query.Key] = rows;
                }
            }

            // Reset first so that a namespace from an earlier scan doesn't survive a scan in which
            // neither Hyper-V namespace answers.
            m_hyperVNameSpace = string.Empty;
            // The order of HYPERV_QUERIES decides the result: the first namespace whose query runs
            // wins even with zero rows and the loop stops, so the older namespace is tried only
            // when the v2 query throws.
            foreach (string[] query in HYPERV_QUERIES)
            {
                ArrayList rows = TryQuery(Scope(connection, ip, query[0]), query[1]);
                if (rows != null)
                {
                    results[WMI_QUERIES.WQL_MSVM_ComputerSystem] = rows;
                    m_hyperVNameSpace = query[0];
                    break;
                }
            }

            // Building the class object doesn't contact the device; connection errors surface in
            // the first CallRegistry and are caught per read below.
            ManagementClass registry = Registry(Scope(connection, ip, REGISTRY_NAMESPACE));
            foreach (KeyValuePair<WMI_QUERIES, string[]> read in REGISTRY_READS)
            {
                try
                {
                    // Element 0 of each entry is the key and the rest are value names; e.g.
                    // REG_Uninstall's six strings give five value names, DisplayName through
                    // InstallDate.
                    string[] values = new string[read.Value.Length - 1];
                    Array.Copy(read.Value, 1, values, 0, values.Length);
                    // Null means the key doesn't exist, and the member is then left out; a
                    // per-subkey read can instead give an empty list, which is stored.
                    ArrayList rows = ReadRegistry(registry, read.Value[0], values);
                    if (rows != null)
                    {
                        results[read.Key] = rows;
                    }
                }
                catch (Exception e)
                {
                    // A failure here, such as the registry namespace not answering, drops only
                    // this member; the loop goes on with the next read.
                    logger.DebugFormat("{0} registry read {1} not answered: {2}", ip, read.Key, e.Message);
                }
            }
            // The count is of keys in results, so it includes any entries the caller passed in.
            logger.DebugFormat("{0} WMI scan answered {1} of {2} queries", ip, results.Count, Enum.GetValues(typeof(WMI_QUERIES)).Length);
            // True whenever the cimv2 connection succeeded, even if no query or registry read
            // answered.
            return true;
        }

        /// <summary>
        /// The Hyper-V namespace in which the last Scan found Msvm_ComputerSystem; "" when none.
        /// </summary>
        public string getDiscoveredHyperVNameSpace()
        {
            return m_hyperVNameSpace;
        }

        /// <summary>
        /// Runs one small query on root\cimv2 and logs through the given logger, not the class's
        /// own; success with zero rows still counts. errorMessage is written only on failure, so on
        /// success it keeps whatever the caller put in it.
        /// </summary>
        public bool WMIQueryPrecheck(WMIConnection connection, IPAddress ip, IAgentLog logger, ref string errorMessage)
        {
            try
            {
                ArrayList rows = Query(Scope(connection, ip, CIMV2), "SELECT Name FROM Win32_ComputerSystem");
                logger.DebugFormat("WMIQueryPrecheck: {0} answered Win32_ComputerSystem ({1})", ip, rows.Count);
                return true;
            }
            catch (Exception e)
            {
                logger.DebugFormat("WMIQueryPrecheck: {0} failed: {1}", ip, e.Message);
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads ProductName under the Windows NT CurrentVersion key through StdRegProv and returns
        /// true only when GetStringValue's ReturnValue is 0. Unlike WMIQueryPrecheck, errorMessage
        /// is always set: either a text ending in "; " that holds the ReturnValue, or the exception
        /// message.
        /// </summary>
        public bool RegistryQueryPrecheck(WMIConnection connection, IPAddress ip, IAgentLog logger, out string errorMessage)
        {
            try
            {
                ManagementBaseObject result = CallRegistry(Registry(Scope(connection, ip, REGISTRY_NAMESPACE)), "GetStringValue",
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
                uint returnValue = ReturnValue(result);
                logger.DebugFormat("RegistryQueryPrecheck: {0} answered {1}", ip, returnValue);
                errorMessage = returnValue == 0 ? "Registry queries accessible; " : "Registry query returned " + returnValue + "; ";
                return returnValue == 0;
            }
            catch (Exception e)
            {
                logger.DebugFormat("RegistryQueryPrecheck: {0} failed: {1}", ip, e.Message);
                errorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Picks the local or remote form of the static Scope. Remote mode uses connection.HostName
        /// when it isn't null or empty, else the ip's text, with the connection's user name and
        /// password. Local mode reads neither connection nor ip, so both may be null there.
        /// </summary>
        private ManagementScope Scope(WMIConnection connection, IPAddress ip, string ns)
        {
            if (!m_remote)
            {
                return Scope(null, null, null, ns);
            }
            return Scope(string.IsNullOrEmpty(connection.HostName) ? ip.ToString() : connection.HostName, connection.UserName, connection.Password, ns);
        }

        /// <summary>
        /// A namespace of a host as that user; of this machine, without credentials, when host is null.
        /// </summary>
        internal static ManagementScope Scope(string host, string userName, string password, string ns)
        {
            // WMI refuses explicit credentials on a local connection, so the local path \\.\ns is
            // built without ConnectionOptions.
            if (host == null)
            {
                return new ManagementScope(@"\\.\" + ns);
            }
            ConnectionOptions options = new ConnectionOptions();
            options.Username = userName;
            options.Password = password;
            return new ManagementScope(@"\\" + host + @"\" + ns, options);
        }

        /// <summary>
        /// The rows of a WQL query, one per instance, with each property of its SELECT list.
        /// </summary>
        internal static ArrayList Query(ManagementScope scope, string wql)
        {
            // Property names are cut from the WQL text itself, between "SELECT " and " FROM ", so
            // wql must start with "SELECT " and contain " FROM " (else Substring throws); a WHERE
            // after FROM doesn't disturb them. E.g. for "SELECT Name, Path FROM Win32_Share", "
            // FROM " is at 17, Substring(7, 10) is "Name, Path", and the split and Trim give Name
            // and Path.
            int from = wql.IndexOf(" FROM ", StringComparison.OrdinalIgnoreCase);
            string[] properties = wql.Substring("SELECT ".Length, from - "SELECT ".Length).Split(',');
            ArrayList rows = new ArrayList();
            // Errors from the device, such as an unknown class or namespace, surface from Get or
            // the enumeration and leave this method as exceptions for the caller.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(wql)))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    NAProbeResults<string, string> row = new NAProbeResults<string, string>();
                    foreach (string property in properties)
                    {
                        // Each row is keyed by the name as written in the SELECT list, so callers
                        // look properties up by that spelling; every selected property gets an
                        // entry, "" when WMI gives NULL.
                        row[property.Trim()] = ToText(item[property.Trim()]);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Wraps Query for Scan: any exception is logged with the scope's server and becomes null,
        /// which Scan reads as leaving the member out. An empty list instead means the query ran
        /// but matched nothing.
        /// </summary>
        private static ArrayList TryQuery(ManagementScope scope, string wql)
        {
            try
            {
                return Query(scope, wql);
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} query [{1}] not answered: {2}", scope.Path.Server, wql, e.Message);
                return null;
            }
        }

        /// <summary>
        /// StdRegProv's methods are static, so they are invoked on this class object rather than on
        /// an instance.
        /// </summary>
        internal static ManagementClass Registry(ManagementScope scope)
        {
            return new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
        }

        /// <summary>
        /// Rows of these values of a HKEY_LOCAL_MACHINE key, or of each of its subkeys for "key\*"; a value the key
        /// lacks is "". Null when the key doesn't exist.
        /// </summary>
        internal static ArrayList ReadRegistry(ManagementClass registry, string key, string[] values)
        {
            List<string> keys = new List<string>();
            // A key ending in \* asks for one row per direct subkey; e.g. UNINSTALL\* is stripped
            // to the Uninstall key, and a subkey named X is read as Uninstall\X.
            bool perSubKey = key.EndsWith(@"\*");
            if (perSubKey)
            {
                key = key.Substring(0, key.Length - 2);
                ManagementBaseObject subKeys = CallRegistry(registry, "EnumKey", key, null);
                // A nonzero ReturnValue from EnumKey is taken as the key not existing: the method
                // returns null and Scan leaves the member out.
                if (ReturnValue(subKeys) != 0)
                {
                    return null;
                }
                // sNames is null when the key has no subkeys; the empty array then gives an empty,
                // non-null result.
                foreach (string name in (subKeys["sNames"] as string[]) ?? new string[0])
                {
                    keys.Add(key + @"\" + name);
                }
            }
            else
            {
                keys.Add(key);
            }

            ArrayList rows = new ArrayList();
            foreach (string path in keys)
            {
                // EnumValues lists the value names and, in the same order, their registry types,
                // and the types pick the getter below. A key it can't read yields no row, rather
                // than an empty one.
                ManagementBaseObject found = CallRegistry(registry, "EnumValues", path, null);
                if (ReturnValue(found) != 0)
                {
                    continue;
                }
                string[] names = (found["sNames"] as string[]) ?? new string[0];
                int[] types = (found["Types"] as int[]) ?? new int[0];
                NAProbeResults<string, string> row = new NAProbeResults<string, string>();
                foreach (string value in values)
                {
                    // Preset to "" so every requested value has an entry even when the key lacks
                    // it, its type has no getter in GETTERS, or the getter fails.
                    row[value] = string.Empty;
                    // Names match case-insensitively, as registry value names do.
                    int index = Array.FindIndex(names, n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase));
                    // GETTERS covers the types 1, 2, 3, 4 and 7 (REG_SZ, REG_EXPAND_SZ,
                    // REG_BINARY, REG_DWORD, REG_MULTI_SZ); any other type, such as a QWORD, stays
                    // "". A DWORD comes back in uValue as a number, a binary value as a byte array
                    // that ToText joins (e.g. "1,0,255"), and a multi-string as its strings joined
                    // by commas.
                    if (index >= 0 && GETTERS.ContainsKey(types[index]))
                    {
                        ManagementBaseObject result = CallRegistry(registry, GETTERS[types[index]][0], path, names[index]);
                        if (ReturnValue(result) == 0)
                        {
                            row[value] = ToText(result[GETTERS[types[index]][1]]);
                        }
                    }
                }
                rows.Add(row);
            }
            // Null only for a single key that EnumValues couldn't read; a per-subkey read returns
            // its list even when it is empty.
            return rows.Count == 0 && !perSubKey ? null : rows;
        }

        /// <summary>
        /// Calls a StdRegProv method on a HKEY_LOCAL_MACHINE key (and value, when given).
        /// </summary>
        internal static ManagementBaseObject CallRegistry(ManagementClass registry, string method, string key, string value)
        {
            // GetMethodParameters needs the class definition from the device, so it throws when
            // the device or StdRegProv can't be reached.
            ManagementBaseObject inParams = registry.GetMethodParameters(method);
            inParams["hDefKey"] = HKEY_LOCAL_MACHINE;
            inParams["sSubKeyName"] = key;
            // EnumKey and EnumValues take no sValueName, so callers pass null for them; the
            // getters and GetStringValue pass the value name.
            if (value != null)
            {
                inParams["sValueName"] = value;
            }
            // The returned out-parameters object is where ReturnValue and the value or name arrays
            // are read from.
            return registry.InvokeMethod(method, inParams, null);
        }

        internal static uint ReturnValue(ManagementBaseObject result)
        {
            // ReturnValue is 0 on success; Convert also turns a missing (null) ReturnValue into 0.
            return Convert.ToUInt32(result["ReturnValue"], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A WMI value as text: NULL as "", an array as its items joined by commas.
        /// </summary>
        private static string ToText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }
            // Arrays are flattened item by item through ToText, so a null item becomes an empty
            // slot: {"a", null, "b"} gives "a,,b", and an empty array gives "".
            if (value is Array && !(value is string))
            {
                List<string> items = new List<string>();
                foreach (object item in (Array)value)
                {
                    items.Add(ToText(item));
                }
                return string.Join(",", items.ToArray());
            }
            // The invariant culture keeps numbers free of local separators: a Capacity of
            // 8589934592 stays "8589934592", and a bool becomes "True".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
