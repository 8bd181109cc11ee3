/*
 * Lists the SQL Server instances of a remote device from its registry, read through StdRegProv in
 * root\default. For each root key it enumerates the value names under Instance Names\SQL; each
 * value's data is the instance id. The id names a key whose Setup subkey supplies edition, version
 * and patch level. Any exception ends the scan, and the rows gathered up to that point stay in the
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using dradaria.agent.framework;
using log4net;

namespace dradaria.agent.probe.Helpers
{
    /// <summary>
    /// Static and stateless apart from its logger.
    /// </summary>
    public static class SQLInstancesHelper
    {
        private const string SQL_SERVER = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private const string SQL_SERVER_32 = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// A class-wide logger; this helper takes no logger from its callers.
        /// </summary>
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(SQLInstancesHelper)));

        /// <summary>
        /// The SQL Server instances of a device from its registry (through WMI's StdRegProv): one row per instance
        /// with instancename, instanceid, edition, version and patchlevel; on a 64-bit device the 32-bit instances too.
        /// </summary>
        public static void GetSQLInstancesFromRegistryRemote(out ArrayList instances, string userName, string password, string ip, bool is64)
        {
            // Assigned before the try, so the caller always gets a list, which may be empty or
            // partial.
            instances = new ArrayList();
            try
            {
                ManagementClass registry = NAWmiProbe.Registry(NAWmiProbe.Scope(ip, userName, password, @"root\default"));
                // On a 64-bit device the Wow6432Node root is also read, where 32-bit instances are
                // registered.
                foreach (string root in is64 ? new[] { SQL_SERVER, SQL_SERVER_32 } : new[] { SQL_SERVER })
                {
                    ManagementBaseObject names = NAWmiProbe.CallRegistry(registry, "EnumValues", root + @"\Instance Names\SQL", null);
                    // A nonzero ReturnValue, such as for a missing key, skips only this root; the
                    // other root is still read.
                    if (NAWmiProbe.ReturnValue(names) != 0)
                    {
                        continue;
                    }
                    // The first row of the result maps each value name (the instance name) to its
                    // data (the instance id).
                    ArrayList ids = NAWmiProbe.ReadRegistry(registry, root + @"\Instance Names\SQL", (string[])names["sNames"]);
                    foreach (KeyValuePair<string, string> instance in (NAProbeResults<string, string>)ids[0])
                    {
                        Dictionary<string, string> item = new Dictionary<string, string>();
                        item["instancename"] = instance.Key;
                        item["instanceid"] = instance.Value;
                        // The instance id is the name of the instance's own key under the same
                        // root.
                        ArrayList setup = NAWmiProbe.ReadRegistry(registry, root + @"\" + instance.Value + @"\Setup", new[] { "Edition", "Version", "PatchLevel" });
                        // When Setup cannot be read, the row is still added, just without edition,
                        // version and patchlevel.
                        if (setup != null)
                        {
                            NAProbeResults<string, string> values = (NAProbeResults<string, string>)setup[0];
                            item["edition"] = values["Edition"];
                            item["version"] = values["Version"];
                            item["patchlevel"] = values["PatchLevel"];
                        }
                        instances.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is logged only at debug level.
                logger.DebugFormat("GetSQLInstancesFromRegistryRemote {0}: {1}", ip, e.Message);
            }
            logger.DebugFormat("GetSQLInstancesFromRegistryRemote {0}: {1} instances", ip, instances.Count);
        }
    }
}
