/*
 * Probes one scanned host for operating-system and server-software details and records what it
 * finds as rows in the shared tCims table. DetectDebian and DetectFreeBSD each try one
 * user/password pair over SSH and run a couple of read commands. On success they return a
 * LinuxInfo built with GetReportedOs and GetOSType, and add a Login_Info row holding the
 * credentials that worked. DetectFreeBSD must store the password in passwordSsh before connecting,
 * because HandleKeyEvent answers the keyboard-interactive prompt from that field. The Populate
 * methods read query results already held in wmiResults and add TeamViewer, SQL instance, Hyper-V
 * guest, application pool and web service rows; the TeamViewer step also copies a log file over
 * the host's C$-style share. Failures inside the detection and Populate methods are logged and
 * absorbed, so they show up only as missing rows or a false result.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.util;
using dradaria.agent.probe;
using dradaria.agent.probe.Helpers;
using SolarWinds.Net.SNMP;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// scan a single ip address
    /// </summary>
    public partial class NAAssetScanner
    {
        #region private functions

        /// <summary>
        /// Tries one credential pair over SSH on port 22 and reports Debian only when
        /// /etc/debian_version reads back and getconf LONG_BIT then succeeds. Connection,
        /// authentication and command failures all end in a catch, leaving found false, so the
        /// caller gets false and a null linuxInfo. On success it fills linuxInfo and also appends a
        /// Login_Info row to tCims.
        /// </summary>
        bool DetectDebian(KeyValuePair<String, String> cred, string m_ipaddr, out LinuxInfo linuxInfo)
        {
            // The single success flag; it is set only after getconf LONG_BIT succeeds, so a
            // readable debian_version on its own is not enough.
            bool found = false;
            linuxInfo = null;
            string osName = "";
            string osVersion = "";
            string systemType = "";
            string serverType = "";
            // Filled once a connection is up and read only when found is true.
            string userName = "";
            string password = "";

            try
            {
                logger.DebugFormat("DetectDebian: SSH using user:{0} password [{1}]", cred.Key, "**********");

                using (var sshclient = new Renci.SshNet.SshClient(m_ipaddr, 22, cred.Key, cred.Value))
                {
                    logger.DebugFormat("DetectDebian:Connecting to {0}", m_ipaddr.ToString());
                    // Connect throws on an unreachable host or rejected credentials; the outer
                    // catch turns that into a false return instead of letting it propagate.
                    sshclient.Connect();

                    if (sshclient.IsConnected)
                    {
                        logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
                        //Cat  /etc/debian_version
                        const string catDebianVersionCommand = "cat /etc/debian_version";
                        // Inner try so that a failing or timed-out command is logged here and the
                        // Disconnect below still runs on the open session.
                        try
                        {
                            logger.DebugFormat("Executing Command [{0}] ", catDebianVersionCommand);
                            var cmd = sshclient.CreateCommand(catDebianVersionCommand);
                            // Caps how long one host can stall the scan; when the limit passes,
                            // SSH.NET throws and the catch below logs it.
                            cmd.CommandTimeout = TimeSpan.FromSeconds(15);
                            cmd.Execute();
                            // All three must hold: exit code 0, nothing on stderr and some stdout.
                            // A host without the file gives a non-zero exit and falls to the else
                            // branch.
                            if (cmd.ExitStatus == 0 && string.IsNullOrEmpty(cmd.Error) && !string.IsNullOrEmpty(cmd.Result))
                            {
                                logger.DebugFormat("[{0}]: Linux Name:[{1}]", catDebianVersionCommand, cmd.Result);
                                // The name is fixed rather than parsed from the output, so
                                // GetOSType later lowercases it to "debian" and returns "85".
                                osName = "Debian";
                                logger.DebugFormat("[{0}]: Linux Name:[{1}]", catDebianVersionCommand, osName);
                                //version
                                string outputString = cmd.Result.Trim();
                                logger.DebugFormat("[{0}] Parsing out Version in [{1}] ", catDebianVersionCommand, outputString);
                                // Matches a one- or two-digit major not starting with 0, an
                                // optional dot plus 1–4 digits, bounded by whitespace or the
                                // string ends. Example: "11.7" gives osVersion "11.7" and "12"
                                // gives "12". A codename such as "bookworm/sid" has no match, so
                                // osVersion stays empty and Version is left unset.
                                string pattern = @"(\s|^)([1-9]{1}[0-9]{0,1})(\.[0-9]{1,4}){0,1}(\s|$)";
                                Regex r1 = new Regex(pattern);
                                Match m = r1.Match(outputString);
                                if (m.Success)
                                {
                                    logger.DebugFormat("version [{0}]", m.Value);
                                    // m.Value can include the surrounding whitespace captured by
                                    // the boundary groups, hence the Trim.
                                    osVersion = m.Value.Trim();
                                }
                                logger.DebugFormat("Linux Version:[{0}]", osVersion);
                                // The split and join below only produce a comma-separated string
                                // for the debug log; detection does not depend on them.
                                String[] strlist = outputString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                // Step 2, build a string to show each element of the split.
                                System.Text.StringBuilder sb1 = new System.Text.StringBuilder();

                                foreach (string part in strlist)
                                {
                                    sb1.Append(part);
                                    sb1.Append(",");
                                }
                                logger.DebugFormat("searching in [{0}]", sb1);
                                const string getconfLongBitCommand = "getconf LONG_BIT";

                                logger.DebugFormat("Executing Command [{0}] ", getconfLongBitCommand);
                                {
                                    // Runs on the same open session, and only after debian_version
                                    // was read successfully.
                                    var cmd1 = sshclient.CreateCommand("getconf LONG_BIT");
                                    cmd1.CommandTimeout = TimeSpan.FromSeconds(10);
                                    cmd1.Execute();
                                    if (cmd1.ExitStatus == 0 && string.IsNullOrEmpty(cmd1.Error) && !string.IsNullOrEmpty(cmd1.Result))
                                    {
                                        logger.DebugFormat("[{0}] result [{1}]", getconfLongBitCommand, cmd1.Result);
                                        // Tested as substrings, 64 before 32, so output "64\n"
                                        // gives "64". Any other successful output leaves
                                        // systemType empty but still counts as a detection below.
                                        if (cmd1.Result.Contains("64"))
                                        {
                                            systemType = "64";
                                            logger.DebugFormat("[{0}]: Linux systemType:[{1}]", getconfLongBitCommand, systemType);
                                        }
                                        else if (cmd1.Result.Contains("32"))
                                        {
                                            systemType = "32";
                                            logger.DebugFormat("[{0}]: Linux systemType:[{1}]", getconfLongBitCommand, systemType);
                                        }
                                        else
                                        {
                                            logger.DebugFormat("getconf LONG_BIT Error Expecting 64 or 32", getconfLongBitCommand);
                                        }
                                        found = true;
                                    }
                                    else
                                    {
                                        logger.DebugFormat("[{0}] exit status [{1}] ", getconfLongBitCommand, cmd1.ExitStatus);
                                        logger.DebugFormat("[{0}] error [{1}] ", getconfLongBitCommand, cmd1.Error);
                                    }
                                }
                            }
                            else
                            {
                                logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Connected but failed to run [{2}] command", m_ipaddr.ToString(), cred.Key, catDebianVersionCommand);
                                logger.DebugFormat("[{0}] exit status [{1}] ", catDebianVersionCommand, cmd.ExitStatus);
                                logger.DebugFormat("[{0}] error [{1}] ", catDebianVersionCommand, cmd.Error);

                            }
                        }
                        catch (Exception e)
                        {
                            logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Connected but failed to run [{2}] command Exception {3}", m_ipaddr.ToString(), cred.Key, catDebianVersionCommand, e.Message);
                        }

                        logger.DebugFormat("DetectDebian: host: {0}, username: {1} Disconneting.", m_ipaddr.ToString(), cred.Key);
                        // Reached whether or not the commands succeeded, because the inner catch
                        // absorbs command failures.
                        sshclient.Disconnect();
                        // Recorded as soon as a connection exists, independent of detection; they
                        // are persisted below only when found is true.
                        userName = cred.Key;
                        password = cred.Value;
                    }
                    else
                    {
                        logger.DebugFormat("DetectDebian: Failed to connect using SSH");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugFormat("DetectDebian: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
            }

            if (!found)
            {
                // Covers every failure path: no connection, a failed command, or an exception from
                // either catch.
                logger.DebugFormat("DetectDebian: host: {0}, username: {1}. unable to detect Debian", m_ipaddr.ToString(), cred.Key);
                return false;
            }
            linuxInfo = new LinuxInfo();
            logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Debian Detected!", m_ipaddr.ToString(), cred.Key);
            // serverType is never assigned in this method, so it stays empty: ReportedOs leaves it
            // out and OtherTypeDescription stays unset.
            linuxInfo.ReportedOs = GetReportedOs(osName, osVersion, systemType, serverType);
            linuxInfo.OsName = osName;
            if (!string.IsNullOrEmpty(systemType))
                linuxInfo.OsArchitecture = systemType;
            if (!string.IsNullOrEmpty(osName))
                linuxInfo.OsType = GetOSType(osName);
            if (!string.IsNullOrEmpty(osVersion))
                linuxInfo.Version = osVersion;
            if (!string.IsNullOrEmpty(serverType))
                linuxInfo.OtherTypeDescription = serverType;
            // found true implies a connection, which set both strings from cred, so this holds on
            // every success unless both halves of the pair are empty.
            if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password))
            {
                logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Debian Detected! returing SSHCredentialKeys ", m_ipaddr.ToString(), cred.Key);
                var dataTables = new Dictionary<String, String>();
                CimHelper.AddDataValue(dataTables, "UserName", userName);
                CimHelper.AddDataValue(dataTables, "Password", password);
                // Adds one Login_Info row to the shared tCims collection, holding the working user
                // name and password under the SSHCredentialKeys field and key lists.
                CimHelper.AddCimDataTable(tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, dataTables);
            }

            logger.DebugFormat("DetectDebian: host: {0}, username: {1}. Debian Detected! ReportedOs: [{2}],OsArchitecture [{3}],OsType [{4}]Version [{5}],serverType [{6}] ", m_ipaddr.ToString(), cred.Key, linuxInfo.ReportedOs, linuxInfo.OsArchitecture, linuxInfo.OsType, linuxInfo.Version, linuxInfo.OtherTypeDescription);
            return true;
        }

        /// <summary>
        /// Same shape as DetectDebian, but it authenticates with keyboard-interactive and reads
        /// /etc/os-release, taking osName and osVersion from its NAME and VERSION lines. True is
        /// returned only when os-release reads back and getconf LONG_BIT succeeds. The result rests
        /// on those commands succeeding, not on the NAME value, so any host with a readable
        /// os-release and working getconf passes.
        /// </summary>
        bool DetectFreeBSD(KeyValuePair<String, String> cred, string m_ipaddr, out LinuxInfo linuxInfo)
        {

            bool found = false;
            linuxInfo = null;
            string osName = "";
            string osVersion = "";
            string systemType = "";
            string serverType = "";
            string userName = "";
            string password = "";

            try
            {
                logger.DebugFormat("DetectFreeBsd: SSH using user:{0} password [{1}]", cred.Key, "**********");

                var authenticationMethod = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(cred.Key);
                // passwordSsh is an instance field that HandleKeyEvent reads while authenticating;
                // it must hold this credential before Connect is called.
                this.passwordSsh = cred.Value;
                // Without this subscription the password prompt has no answer and
                // keyboard-interactive login cannot complete.
                authenticationMethod.AuthenticationPrompt += HandleKeyEvent;
                // This ConnectionInfo carries only the keyboard-interactive method, so a server
                // that offers plain password authentication alone will refuse the login.
                var connectionInfo = new Renci.SshNet.ConnectionInfo(m_ipaddr.ToString(), cred.Key, authenticationMethod);

                using (var sshclient = new Renci.SshNet.SshClient(connectionInfo))
                {
                    logger.DebugFormat("DetectFreeBsd:Connecting to {0}", m_ipaddr.ToString());
                    // Any connection or authentication failure throws here and is caught by the
                    // outer catch, leaving found false.
                    sshclient.Connect();

                    if (sshclient.IsConnected)
                    {
                        logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
                        //cat /etc/os-release
                        const string catOsReleaseCommand = "cat /etc/os-release";
                        try
                        {
                            logger.DebugFormat("Executing Command [{0}] ", catOsReleaseCommand);
                            var cmd = sshclient.CreateCommand(catOsReleaseCommand);
                            cmd.CommandTimeout = TimeSpan.FromSeconds(15);
                            cmd.Execute();
                            // Same three-part success test as the Debian path; a host without the
                            // file takes the else branch.
                            if (cmd.ExitStatus == 0 && string.IsNullOrEmpty(cmd.Error) && !string.IsNullOrEmpty(cmd.Result))
                            {

                                logger.DebugFormat("[{0}]: Linux Name:[{1}]", catOsReleaseCommand, cmd.Result);

                                const char newLine = '\n';
                                // os-release holds one KEY=value per line; splitting on '\n'
                                // yields the lines that GetMatch scans.
                                var outputArray = cmd.Result.Split(newLine);
                                //NAME="Red Hat Enterprise Linux Server"
                                osName = GetMatch("NAME=", outputArray).Split(new char[] { '=' })[1];
                                logger.DebugFormat("[{0}]: Linux Name:[{1}]", catOsReleaseCommand, osName);
                                // VERSION="5.4 (Tikanga)"
                                osVersion = GetMatch("VERSION=", outputArray).Split(new char[] { '=' })[1];
                                logger.DebugFormat("Linux Version:[{0}]", osVersion);
                                const string getconfLongBit = "getconf LONG_BIT";

                                logger.DebugFormat("Executing Command [{0}] ", getconfLongBit);
                                var cmd1 = sshclient.CreateCommand(getconfLongBit);
                                cmd1.CommandTimeout = TimeSpan.FromSeconds(10);
                                // A second command on the same session, run only after os-release
                                // was parsed without throwing.
                                cmd1.Execute();
                                if (cmd1.ExitStatus == 0 && string.IsNullOrEmpty(cmd1.Error) && !string.IsNullOrEmpty(cmd1.Result))
                                {
                                    logger.DebugFormat("[{0}] result [{1}]", getconfLongBit, cmd1.Result.Trim());
                                    // As in the Debian path: 64 is tested first, and unexpected
                                    // output leaves systemType empty while still marking the host
                                    // found.
                                    if (cmd1.Result.Contains("64"))
                                    {
                                        systemType = "64";
                                        logger.DebugFormat("[{0}]: Linux systemType:[{1}]", getconfLongBit, systemType);
                                    }
                                    else if (cmd1.Result.Contains("32"))
                                    {
                                        systemType = "32";
                                        logger.DebugFormat("[{0}]: Linux systemType:[{1}]", getconfLongBit, systemType);
                                    }
                                    else
                                    {
                                        logger.DebugFormat("[{0}]: Error Expecting 64 or 32", getconfLongBit);
                                    }
                                    found = true;

                                }
                                else
                                {
                                    logger.DebugFormat("[{0}] exit status [{1}] ", getconfLongBit, cmd1.ExitStatus);
                                    logger.DebugFormat("[{0}] error [{1}] ", getconfLongBit, cmd1.Error);
                                }
                            }
                            else
                            {
                                logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}. Connected but failed to run [{2}] command", m_ipaddr.ToString(), cred.Key, catOsReleaseCommand);
                                logger.DebugFormat("[{0}] exit status [{1}] ", catOsReleaseCommand, cmd.ExitStatus);
                                logger.DebugFormat("[{0}] error [{1}] ", catOsReleaseCommand, cmd.Error);

                            }
                        }
                        catch (Exception e)
                        {
                            logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}. Connected but failed to run [{2}] command Exception {3}", m_ipaddr.ToString(), cred.Key, catOsReleaseCommand, e.Message);
                        }

                        logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1} Disconneting.", m_ipaddr.ToString(), cred.Key);
                        // Disconnect runs whether or not the inner commands succeeded.
                        sshclient.Disconnect();
                        logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}.", m_ipaddr.ToString(), cred.Key);
                        // Kept for any successful connection and used only when found is true.
                        userName = cred.Key;
                        password = cred.Value;
                    }
                    else
                    {
                        logger.DebugFormat("DetectFreeBsd: Failed to connect using SSH");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
            }

            if (!found)
            {
                logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}. unable to detect FreeBsd", m_ipaddr.ToString(), cred.Key);
                return false;
            }
            // Built only on success, so callers can rely on linuxInfo being non-null exactly when
            // true is returned.
            linuxInfo = new LinuxInfo();
            logger.DebugFormat("DetectFreeBsd: host: {0}, username: {1}. FreeBsd Detected!", m_ipaddr.ToString(), cred.Key);
            linuxInfo.ReportedOs = GetReportedOs(osName, osVersion, systemType, serverType);
            linuxInfo.OsName = osName;

            if (!string.IsNullOrEmpty(systemType))
                linuxInfo.OsArchitecture = systemType;

            // Quoted os-release names match none of GetOSType's cases, so they map to "9999".
            if (!string.IsNullOrEmpty(osName))
                linuxInfo.OsType = GetOSType(osName);

            if (!string.IsNullOrEmpty(osVersion))
                linuxInfo.Version = osVersion;
            if (!string.IsNullOrEmpty(serverType))
                linuxInfo.OtherTypeDescription = serverType;

            if (!string.IsNullOrEmpty(userName) || !string.IsNullOrEmpty(password))
            {
                logger.DebugFormat("DetectFreeBSD: host: {0}, username: {1}. FreeBSD Detected! returing SSHCredentialKeys ", m_ipaddr.ToString(), cred.Key);
                var dataTables = new Dictionary<String, String>();
                CimHelper.AddDataValue(dataTables, "UserName", userName);
                CimHelper.AddDataValue(dataTables, "Password", password);
                // Same Login_Info row layout as the Debian path, appended to the same tCims
                // collection.
                CimHelper.AddCimDataTable(tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, dataTables);
            }

            logger.DebugFormat("DetectFreeBsd host: {0}, username: {1}. FreeBsd Detected! ReportedOs: [{2}],OsArchitecture [{3}],OsType [{4}]Version [{5}],serverType [{6}] ", m_ipaddr.ToString(), cred.Key, linuxInfo.ReportedOs, linuxInfo.OsArchitecture, linuxInfo.OsType, linuxInfo.Version, linuxInfo.OtherTypeDescription);
            return true;
        }

        /// <summary>
        /// Given os name return the OsType code
        /// </summary>
        /// <param name="OSName"></param>
        /// <returns></returns>
        string GetOSType(string OSName)
        {
            // Each branch lowercases the input before comparing, so matching ignores case but must
            // be exact. Example: "Debian" becomes "debian" and returns "85". Callers check for
            // null or empty first, because ToLower on null would throw.
            if (OSName.ToLower() == "rhel")
            {
                return "81";
            }
            else if (OSName.ToLower() == "rh")
            {
                return "80";
            }
            else if (OSName.ToLower() == "suse")
            {
                return "82";
            }
            else if (OSName.ToLower() == "centos")
            {
                return "83";
            }
            else if (OSName.ToLower() == "ubuntu")
            {
                return "84";
            }
            else if (OSName.ToLower() == "debian")
            {
                return "85";
            }
            else if (OSName.ToLower() == "almalinux")
            {
                return "86";
            }
            else
            {
                // Catch-all for any name not listed above, including quoted or versioned forms
                // such as "\"Ubuntu\"".
                return "9999";
            }
        }


        /// <summary>
        /// Joins the non-empty parts in the order name, server type, version, architecture, and
        /// skips empty ones. Example: ("Debian", "11.7", "64", "") gives "Debian  version 11.7  -
        /// 64"; the doubled spaces come from a trailing space meeting the next part's leading one.
        /// All four empty gives an empty string.
        /// </summary>
        string GetReportedOs(string osName, string osVersion, string systemType, string serverType)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(osName))
            {
                sb.Append(osName);
                sb.Append(" ");
            }

            if (!string.IsNullOrEmpty(serverType))
            {
                sb.Append(serverType);
                sb.Append(" ");
            }

            if (!string.IsNullOrEmpty(osVersion))
            {
                sb.Append(" version ");
                sb.Append(osVersion);
                sb.Append(" ");
            }

            if (!string.IsNullOrEmpty(systemType))
            {
                sb.Append(" - ");
                sb.Append(systemType);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Answers every prompt whose text contains "Password:" or "Password " in any case with
        /// passwordSsh, and leaves other prompts unanswered. It depends on DetectFreeBSD having set
        /// that field before Connect.
        /// </summary>
        void HandleKeyEvent(Object sender, Renci.SshNet.Common.AuthenticationPromptEventArgs e)
        {
            foreach (Renci.SshNet.Common.AuthenticationPrompt prompt in e.Prompts)
            {
                if (prompt.Request.IndexOf("Password:", StringComparison.InvariantCultureIgnoreCase) != -1 || prompt.Request.IndexOf("Password ", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    prompt.Response = passwordSsh;
                }
            }
        }

        /// <summary>
        /// Linear scan returning the first element that contains m anywhere in it, not only at the
        /// start, or an empty string when none does. Example: m "NAME=" matches both NAME="x" and
        /// PRETTY_NAME="x", whichever line comes first.
        /// </summary>
        public string GetMatch(string m, string[] output)
        {
            foreach (var str in output)
            {
                if (str.Contains(m))
                {
                    return str;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Thin wrapper over the WMI-based TeamViewer step; the bool result from
        /// PopulateWMITeamViewer is discarded here.
        /// </summary>
        private void PopulateTeamViewer()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} PrepareData: PopulateTeamViewer", m_ScanIP);
            }

            #region try get and set teamviewer info from wmi
            PopulateWMITeamViewer();
            #endregion

        }

        /// <summary>
        /// Populate Team Viewer with get installed application from wmi and then find teamviewer log file from remote share
        /// </summary>
        bool PopulateWMITeamViewer()
        {
            // Becomes true only when at least one TeamViewer entry yields an ID from its copied
            // log.
            bool bRet = false;
            // The * is replaced by a major version number, e.g. "15" gives
            // TeamViewer15_Logfile.log.
            const string strTeamViewerLogFilePattern = "TeamViewer*_Logfile.log";

            string version = "";

            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMITeamViewer", m_ScanIP);
                }
                // m_history keeps a trail of the steps run for this scan; this marker is appended
                // on every call.
                m_history += "data_team viewer ";

                // Runs only when the WMI scan succeeded and its results include the
                // installed-product query; otherwise nothing is added and false is returned.
                if (NAScanEngineStatus.Succeeded == wmiScanStatus && wmiResults != null && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Product))
                {
                    var lstItems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Product];

                    foreach (Dictionary<string, string> item in lstItems)
                    {
                        // The indexer throws KeyNotFoundException if a row lacks this column; the
                        // outer catch then ends the whole method and skips the remaining rows.
                        string name = item["DisplayName"];

                        // IndexOf == 0 keeps only names that start with TeamViewer, ignoring case;
                        // a name containing it further in is skipped.
                        if (string.IsNullOrEmpty(name) || name.IndexOf("TeamViewer", StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            continue;
                        }

                        string strversion = item["DisplayVersion"];
                        string path = item["InstallLocation"];
                        // Entries without an install location are skipped entirely, because the
                        // log is looked for in that folder.
                        if (!string.IsNullOrEmpty(path))
                        {
                            // The major version is taken from a folder in the path when one is
                            // named after a version. Example: "C:\Program
                            // Files\TeamViewer\Version9\" leaves "9\" after the last "version",
                            // which is cut at the backslash to "9".
                            int index = path.LastIndexOf("version", StringComparison.OrdinalIgnoreCase);
                            if (-1 != index)
                            {
                                version = path.Substring(index + 7); //version is 7 chars
                                index = version.IndexOf('\\');
                                if (-1 != index)
                                {
                                    version = version.Substring(0, index);
                                }
                            }
                            else
                            {
                                // Fallback: DisplayVersion up to its first dot, so "15.2.2756"
                                // gives "15".
                                version = strversion;
                                index = version.IndexOf('.');
                                if (-1 != index)
                                {
                                    version = version.Substring(0, index);
                                }
                            }

                            string filename = strTeamViewerLogFilePattern.Replace("*", version);

                            // The version text comes from the remote host; a file name holding
                            // characters that are invalid in a file name, such as a path
                            // separator, is skipped rather than used to build the paths below.
                            if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PopulateWMITeamViewer unexpected log file name {0}, scanned IP {1}", filename, m_ScanIP);
                                }
                                continue;
                            }

                            // Converts the host's local install path to a share path by replacing
                            // ':' with '$'. Example: m_ScanIP HOST with path C:\TV gives
                            // \\HOST\C$\TV\TeamViewer15_Logfile.log.
                            string strRemoteLogFile = @"\\" + m_ScanIP + @"\" + path.Replace(':', '$') + @"\" + filename;

                            // Attemp to copy the file logs to the temp directory
                            string strCurrentDir = AppDomain.CurrentDomain.BaseDirectory;
                            // Uses the agent's base directory up to the first \bin segment and
                            // appends \Temp, so C:\Agent\bin\Release\ becomes C:\Agent\Temp.
                            int binIndex = strCurrentDir.IndexOf(@"\bin", StringComparison.OrdinalIgnoreCase);
                            if (-1 != binIndex)
                            {
                                strCurrentDir = strCurrentDir.Substring(0, binIndex);
                            }

                            strCurrentDir += @"\Temp";

                            // Prefixing the scan IP keeps copies taken from different hosts apart
                            // in the shared Temp folder.
                            string strLocalLogFile = strCurrentDir + @"\" + m_ScanIP + "_" + filename;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PopulateWMITeamViewer remote file {0}, local file {1}, scanned IP {2}", strRemoteLogFile, strLocalLogFile, m_ScanIP);
                            }

                            // Removing any earlier copy first means a failed copy in this run does
                            // not leave an old file from a previous scan to be parsed.
                            FileIOHelper.Delete(strLocalLogFile, logger);
                            bool bAgain = true;
                            int nRetry = 0;

                            // At most two copy attempts. Only UnauthorizedAccessException sets
                            // bAgain and retries after a one-second pause; a missing file ends the
                            // loop at once, and any other exception escapes to the outer catch and
                            // ends the method. Trace: two access failures take nRetry to 1 and
                            // then 2, and the loop stops.
                            while (bAgain && nRetry < 2)
                            {
                                bAgain = false;
                                try
                                {
                                    System.IO.File.Copy(strRemoteLogFile, strLocalLogFile, true);
                                }
                                catch (FileNotFoundException e)
                                {
                                    // Nothing do

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("PopulateWMITeamViewer: Exception: " + e.Message);
                                    }

                                }
                                catch (System.UnauthorizedAccessException e)
                                {
                                    // set bAgain = true to retry
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("TeamViewer: Exception: " + e.Message);
                                    }
                                    bAgain = true;
                                }

                                if (bAgain)
                                {
                                    nRetry++;
                                    Thread.Sleep(1000);

                                }
                            }

                            string strID = "";
                            // A teamviewer row is added only when this reports success. The stored
                            // version is the full DisplayVersion, not the major number used to
                            // name the file.
                            if (dradaria.agent.framework.util.TeamViewerHelper.GetTeamviewerVersionID(strLocalLogFile, ref strID))
                            {
                                var dataTables = new Dictionary<String, String>();
                                CimHelper.AddDataValue(dataTables, "version", strversion);
                                CimHelper.AddDataValue(dataTables, "id", strID);
                                CimHelper.AddCimDataTable(tCims, "teamviewer", TeamViewerKeys.FIELDS, TeamViewerKeys.KEYS, dataTables);
                                bRet = true;
                            }

                        }
                    }
                }

            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateWMITeamViewer exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
                }
            }

            return bRet;

        }

        /// <summary>
        /// Decides whether the target is 64-bit from the first WMI row that carries OSArchitecture.
        /// It then asks SQLInstancesHelper for instance records using the WMI credentials and the
        /// target address, and adds each record to tCims as one sql_wmi_commands row.
        /// </summary>
        private void PopulateSQLInstances()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateSQLInstances started, scanned IP {0}", m_ScanIP);
                }

                ArrayList instanceItems;
                // Stays false, meaning 32-bit, when no row reports an architecture or the query
                // result is absent.
                bool is64 = false;

                if ((wmiResults != null) && (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_IP4RouteTable)))
                {
                    var lstItems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_IP4RouteTable];

                    if (lstItems != null)
                    {
                        // Only the first row with a non-empty OSArchitecture counts; break stops
                        // there whether or not it contains 64.
                        foreach (NAProbeResults<string, string> item in lstItems)
                        {
                            string architecture = item["OSArchitecture"];
                            if (!string.IsNullOrEmpty(architecture))
                            {
                                if (architecture.Contains("64"))
                                {
                                    is64 = true;
                                }
                                break;
                            }
                        }
                    }
                }

                // instanceItems may come back null or empty; the check below then adds nothing.
                SQLInstancesHelper.GetSQLInstancesFromRegistryRemote(out instanceItems, m_wmiUserName, m_wmiPassword, m_ipaddr.ToString(), is64);

                if (instanceItems != null && instanceItems.Count > 0)
                {
                    int nIndex = 0;
                    foreach (Dictionary<string, string> instanceItem in instanceItems)
                    {
                        nIndex++;

                        var dataTables = new Dictionary<String, String>();
                        // Every column the helper returned is copied unchanged, so the row's
                        // contents follow whatever keys the helper produced.
                        foreach (KeyValuePair<string, string> wmiItems in instanceItem)
                        {
                            CimHelper.AddDataValue(dataTables, wmiItems.Key, wmiItems.Value);
                        }
                        CimHelper.AddCimDataTable(tCims, "sql_wmi_commands", SQLInstanceKeys.FIELDS, SQLInstanceKeys.KEYS, dataTables);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures anywhere in this method, including in the helper, are logged only at
                // debug level and yield no rows.
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateSQLInstances exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
                }
            }

        }

        /// <summary>
        /// Turns each Msvm_ComputerSystem row that describes a guest into a hyperv_guest row. A
        /// failure on one row is logged at error level and the loop moves on to the next.
        /// </summary>
        private void PopulateHyperVGuests()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateHyperVGuests() started, scanned IP {0}", m_ScanIP);
                }

                if ((wmiResults != null) && (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_MSVM_ComputerSystem)))
                {
                    var lstItems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_MSVM_ComputerSystem];

                    int nIndex = 0;

                    if (lstItems != null)
                    {
                        nIndex = 0;
                        foreach (Dictionary<string, string> item in lstItems)
                        {
                            try
                            {
                                // Counts rows so the error log can name which one failed, 1-based.
                                nIndex++;
                                var dataTables = new Dictionary<String, String>();

                                //host system doesn't have on time in ms property, so if caption refers to host, skip this record as there's no guest properties
                                if ((item.ContainsKey("OnTimeInMilliseconds") && !string.IsNullOrEmpty(item["OnTimeInMilliseconds"])) ||
                                    (!item.ContainsKey("OnTimeInMilliseconds") && string.Compare(item["Caption"], "HostingComputerSystem", StringComparison.OrdinalIgnoreCase) != 0))
                                {
                                    // ElementName is written for every kept row. A missing
                                    // ElementName, ProcessID, InstallDate, EnabledState or
                                    // StatusDescriptions column throws KeyNotFoundException, and
                                    // the per-row catch drops that row.
                                    CimHelper.AddDataValue(dataTables, "guestname", item["ElementName"]);

                                    if (!string.IsNullOrEmpty(item["ProcessID"]))
                                    {
                                        CimHelper.AddDataValue(dataTables, "processID", item["ProcessID"]);
                                    }

                                    string installDate = item["InstallDate"];
                                    if (!string.IsNullOrEmpty(installDate))
                                    {
                                        //Convert the datetime string to datetime format;
                                        installDate = Utility.FormatTimeString(installDate);
                                        CimHelper.AddDataValue(dataTables, "installdate", installDate);
                                    }

                                    if (!string.IsNullOrEmpty(item["EnabledState"]))
                                        CimHelper.AddDataValue(dataTables, "EnabledState", HyperVHelper.ConvertEnabledStateCodeToDescription(item["EnabledState"]));
                                    if (!string.IsNullOrEmpty(item["StatusDescriptions"]))
                                    {
                                        char[] removeChars = { '"', '{', '}' };
                                        //Status is an array with one element only
                                        string strStatus = item["StatusDescriptions"].Trim(removeChars);
                                        CimHelper.AddDataValue(dataTables, "StatusDescriptions", strStatus);
                                    }
                                    // Every guest row carries the same m_hyperVNameSpace value
                                    // held by this scanner.
                                    CimHelper.AddDataValue(dataTables, "namespace", m_hyperVNameSpace);

                                    CimHelper.AddCimDataTable(tCims, "hyperv_guest", HyperVKeys.FIELDS, HyperVKeys.KEYS, dataTables);
                                }
                            }
                            catch (Exception e)
                            {
                                // Row-level failures are logged at error level, unlike the
                                // method-level catch below, which logs at debug level.
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("PrepareData: WQL_MSVM_Computersystem, Exception: {0} Index: {1}", e.ToString(), nIndex);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateHyperVGuests exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
                }
            }
        }

        /// <summary>
        /// Copies each WMI application pool row with a non-empty Name into an application_pool row,
        /// paired with its CurrentApplicationPoolState; the state is stored even when it is empty.
        /// A failing row is logged and skipped.
        /// </summary>
        private void PopulateApplicationPool()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateApplicationPool() started, scanned IP {0}", m_ScanIP);
                }
                if ((wmiResults != null) && (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool)))
                {
                    if (logger.IsDebugEnabled)
                    {
                        // This count is the number of query result sets in wmiResults, not the
                        // number of pools; the pool count is logged below.
                        logger.DebugFormat("PrepareData: WQL_Win32_ApplicationPool ({0})", wmiResults.Count);
                    }
                    var lstItems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool];

                    if (lstItems != null)
                    {
                        int nIndex = 0;

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool({0})", lstItems.Count);
                        }
                        foreach (Dictionary<string, string> item in lstItems)
                        {
                            // Incremented before the try so the error log names the 1-based record
                            // that failed.
                            nIndex++;
                            try
                            {
                                var dataTables = new Dictionary<String, String>();

                                string name = item["Name"];
                                // Read before the Name check, so a row missing this column throws
                                // even when it would otherwise be skipped.
                                string state = item["CurrentApplicationPoolState"];
                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("ApplicationPool Name({0})", name.ToString());
                                    }
                                    CimHelper.AddDataValue(dataTables, "name", name);
                                    CimHelper.AddDataValue(dataTables, "poolstate", state);
                                    CimHelper.AddCimDataTable(tCims, "application_pool", ApplicationPool.FIELDS, ApplicationPool.KEYS, dataTables);
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool record ({0}) Exception {1}", nIndex, e.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateApplicationPool exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
                }
            }
        }

        /// <summary>
        /// Same pattern as PopulateApplicationPool, for web service rows: each row with a non-empty
        /// Name adds a webservice row with its Description. A row lacking either column throws
        /// inside the per-row try and is skipped.
        /// </summary>
        private void PopulateWebService()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateWebService() started, scanned IP {0}", m_ScanIP);
                }
                if ((wmiResults != null) && (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_WebService)))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("PrepareData: WQL_Win32_WebService ({0})", wmiResults.Count);
                    }
                    var lstItems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_WebService];

                    if (lstItems != null)
                    {
                        int nIndex = 0;

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_WebService({0})", lstItems.Count);
                        }
                        foreach (Dictionary<string, string> item in lstItems)
                        {
                            nIndex++;
                            try
                            {
                                var dataTables = new Dictionary<String, String>();

                                string name = item["Name"];
                                // Read before the Name check, so a missing Description column
                                // drops the row even when Name is empty.
                                string description = item["Description"];
                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("WebService Name({0})", name.ToString());
                                    }
                                    CimHelper.AddDataValue(dataTables, "name", name);
                                    CimHelper.AddDataValue(dataTables, "description", description);
                                    CimHelper.AddCimDataTable(tCims, "webservice", WebService.FIELDS, WebService.KEYS, dataTables);
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_WebService record ({0}) Exception {1}", nIndex, e.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only failures outside the per-row handler, such as looking up the query result,
                // reach this catch; they produce no rows.
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateWebService exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
                }
            }
        }
        #endregion
    }
}
