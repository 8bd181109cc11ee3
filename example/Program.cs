/*
 * Turns command-line arguments into one discovery task and runs it through the asset module. Main
 * walks the arguments. It writes single-value options straight into the task Hashtable and
 * collects the repeatable ones (--snmp, --ssh, --vmware, --mib) into lists, using the Parse
 * helpers to convert each option's text. After the loop, each list that got entries is attached,
 * and the task is wrapped in a DTORequest and passed to NAAssetMgr.Run. Exit code 2 means a usage
 * error and 0 means the run was handed off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using log4net.Config;

namespace example
{
    /// <summary>
    /// Does the agent's part for one discovery task: builds the DTORequest from the command line
    /// and hands it to the asset module.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error when an option lacks its value or is not recognised;
        /// ParseSnmpProfile splits the PROFILE grammar here on colons.
        /// </summary>
        private const string USAGE =
            "usage: example [RANGE] [--netmask MASK] [--job NAME] [--jobid N] [--ports PORT[=NAME],...]\n" +
            "               [--prop KEY=VALUE]... [--snmp PROFILE]... [--ssh USER:PASSWORD]... [--vmware USER:PASSWORD]...\n" +
            "               [--mib OID:INDEX]...\n" +
            "  PROFILE: 1:COMMUNITY[:PORT] | 2:COMMUNITY[:PORT] | 3:USER:AUTH:AUTHPASSWORD:PRIV:PRIVPASSWORD[:PORT]\n" +
            "           AUTH is none, MD5 or SHA1; PRIV is none, DES 56, AES 128, AES 192 or AES 256";

        public static int Main(string[] args)
        {
            // Loads the log4net settings from agent.config beside the executable before the asset
            // module is created, so its logging follows that file.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent.config")));

            Hashtable task = new Hashtable();
            Hashtable properties = new Hashtable();
            List<SnmpDiscoveryConfig> snmpProfiles = new List<SnmpDiscoveryConfig>();
            List<KeyValuePair<string, string>> sshCredentials = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> vmwareCredentials = new List<KeyValuePair<string, string>>();
            List<T_MIBOID> mibOids = new List<T_MIBOID>();
            task[Keys.TASK_ID] = "example";
            // Defaults that options may replace: --jobid also stores an int, as this default does,
            // and --job replaces the name.
            task[Keys.ASSET_DISCO_JOBID] = 1;
            task[Keys.ASSET_DISCO_JOBNAME] = "Asset Discovery";
            // The task holds this properties object itself, so entries added to it later, by
            // --prop or after the loop, still reach the request.
            task[Keys.ASSET_DISCO_PROPERTY] = properties;
            // SNMP starts off, but --prop entries are applied after this, so --prop
            // SNMPEnabled=true overrides it.
            properties["SNMPEnabled"] = "false";

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Any argument without the -- prefix is the address range; if two are given the
                // later one wins, so "a b" keeps b.
                if (!arg.StartsWith("--"))
                {
                    task[Keys.ASSET_DISCO_IPRANGE] = arg;
                    continue;
                }
                // Every option takes exactly one following value, so an option given as the last
                // argument is a usage error.
                if (i + 1 >= args.Length)
                {
                    Console.Error.WriteLine(USAGE);
                    return 2;
                }
                // The pre-increment consumes the value, so the loop does not read it again as an
                // argument.
                string value = args[++i];
                switch (arg)
                {
                    case "--netmask": task[Keys.ASSET_DISCO_NETMASK] = value; break;
                    case "--job": task[Keys.ASSET_DISCO_JOBNAME] = value; break;
                    case "--jobid": task[Keys.ASSET_DISCO_JOBID] = int.Parse(value); break;
                    case "--ports": task[Keys.ASSET_DISCO_PORTS] = ParsePorts(value); break;
                    case "--prop":
                        // Splits at the first '=', so "key=a=b" stores key with the value "a=b".
                        int eq = value.IndexOf('=');
                        properties[value.Substring(0, eq)] = value.Substring(eq + 1);
                        break;
                    // Each profile is numbered by its position among the --snmp options, starting
                    // at 1, and that number becomes its ID and name.
                    case "--snmp": snmpProfiles.Add(ParseSnmpProfile(value, snmpProfiles.Count + 1)); break;
                    case "--ssh": sshCredentials.Add(ParseCredential(value)); break;
                    case "--vmware": vmwareCredentials.Add(ParseCredential(value)); break;
                    case "--mib":
                        // "OID:INDEX" fills both fields; without a colon the index defaults to
                        // "0", and anything after a second colon is ignored.
                        string[] mib = value.Split(':');
                        mibOids.Add(new T_MIBOID { MIBOID = mib[0], Index = mib.Length > 1 ? mib[1] : "0" });
                        break;
                    // An unknown option ends the run with the usage text and code 2, the same
                    // result as an option missing its value.
                    default:
                        Console.Error.WriteLine(USAGE);
                        return 2;
                }
            }
            // Lists are attached only when non-empty, so the request leaves the key out rather
            // than carrying an empty list.
            if (snmpProfiles.Count > 0)
                properties[Keys.SNMP_DISCOVERYCONFIG] = snmpProfiles;
            if (sshCredentials.Count > 0)
                properties[Keys.SSH_CREDENTIALS] = sshCredentials;
            if (vmwareCredentials.Count > 0)
                properties[Keys.VMware_CREDENTIALS] = vmwareCredentials;
            if (mibOids.Count > 0)
                task[Keys.ASSET_DISCO_MIBOID] = mibOids.ToArray();

            DTOResponse response;
            // Runs the task as an "Immediate" request; the response is not examined here, and the
            // user is pointed to ServerProxy.Outbox instead.
            new NAAssetMgr().Run(new DTORequest(task, "Immediate"), out response);
            Console.WriteLine("Responses are in {0}", ServerProxy.Outbox);
            return 0;
        }

        /// <summary>
        /// Parses "PORT[=NAME],..."; a port without a name uses its own digits as the name, so
        /// "80=http,443" gives (80, http) and (443, "443").
        /// </summary>
        private static T_DiscoverService[] ParsePorts(string value)
        {
            List<T_DiscoverService> services = new List<T_DiscoverService>();
            foreach (string item in value.Split(','))
            {
                string[] parts = item.Split('=');
                services.Add(new T_DiscoverService { Port = int.Parse(parts[0]), ServiceName = parts.Length > 1 ? parts[1] : parts[0] });
            }
            return services.ToArray();
        }

        /// <summary>
        /// Splits at the first colon only, so "admin:pa:ss" gives the user "admin" and the password
        /// "pa:ss"; a user name cannot contain a colon.
        /// </summary>
        private static KeyValuePair<string, string> ParseCredential(string value)
        {
            int colon = value.IndexOf(':');
            return new KeyValuePair<string, string>(value.Substring(0, colon), value.Substring(colon + 1));
        }

        /// <summary>
        /// A first field of "3" selects the v3 branch; any other first field, such as "1" or "2",
        /// is treated as v1/v2 with the community next. Fields are positional and split on every
        /// colon, so no field may contain one, while spaces are fine, as in "3:u:SHA1:pw:AES
        /// 128:pw2". The port defaults to 161, and the retry count of 1 and timeout of 2000 are
        /// fixed.
        /// </summary>
        private static SnmpDiscoveryConfig ParseSnmpProfile(string value, int number)
        {
            string[] parts = value.Split(':');
            SnmpDiscoveryConfig profile = new SnmpDiscoveryConfig { Version = parts[0], ID = number.ToString(), Name = "profile " + number };
            if (parts[0] == "3")
            {
                profile.snmpV3Properties = new SNMPV3Properties
                {
                    snmpV3UserName = parts[1],
                    snmpContextName = string.Empty,
                    snmpV3AuthType = parts[2],
                    snmpV3AuthPassword = parts[3],
                    snmpV3EncryptionType = parts[4],
                    snmpV3EncryptionPassword = parts[5],
                    snmpV3Port = parts.Length > 6 ? int.Parse(parts[6]) : 161,
                    snmpV3Retry = 1,
                    snmpV3Timeout = 2000
                };
            }
            else
            {
                profile.snmpV1V2Properties = new SnmpProperties
                {
                    SNMPCommunity = parts[1],
                    SNMPPort = parts.Length > 2 ? int.Parse(parts[2]) : 161,
                    SNMPRetry = 1,
                    SNMPTimeout = 2000
                };
            }
            return profile;
        }
    }
}
