/*
 * Works out which Linux or Unix flavour a scanned host runs by logging in over SSH with each
 * stored credential and running shell commands there. PopulateLinuxSShCredentials reads the
 * credential list and the Mac flag from m_prop. For each credential it tries the distro detectors
 * in a fixed order and stops at the first that returns true with a non-null LinuxInfo, then sets
 * Keys.Linux_DEVICE in m_prop. Each detector shown opens its own SSH session, runs a release
 * command and then getconf LONG_BIT, and fills a LinuxInfo. On success it also appends a
 * Login_Info CIM table holding the working username and password to tCims.
 */
namespace dradaria.agent.module.asset {
  using System;
  using System.Collections.Generic;
  using dradaria.agent.framework;
  using dradaria.agent.framework.serverproxy;
  using dradaria.agent.framework.util;
  using dradaria.agent.framework.AssetDiscovery;
  using System.Net.NetworkInformation;
  using System.DirectoryServices;
  using System.Net.Sockets;
  using System.Text;
  using System.Text.RegularExpressions;
  using Renci.SshNet;

  public partial class NAAssetScanner
  {
    /// <summary>
    /// Logs into a device 
    /// - using SSH. Go through all the SSH credentials and return on the first success
    /// </summary>
    /// <returns>Linux info of the first detected device, or null</returns>
    public LinuxInfo PopulateLinuxSShCredentials()
    {
      if(logger.IsDebugEnabled)
      {
        logger.DebugFormat("PopulateLinuxSSHCredentials Linux: begin");
      }

      // Stays null when the guard below fails or the credential list is empty; otherwise each
      // detector's out argument overwrites it.
      LinuxInfo linuxInfo = null;

      // Runs only when SSH credentials exist and the host is not flagged as a Mac: MAC_DEVICE must
      // be absent or convert to false with Convert.ToBoolean.
      if(m_prop.ContainsKey(Keys.SSH_CREDENTIALS) && (!m_prop.ContainsKey(Keys.MAC_DEVICE) || (m_prop.ContainsKey(Keys.MAC_DEVICE) && !Convert.ToBoolean(m_prop[Keys.MAC_DEVICE]))))
      {
        // Credentials are stored in a List of KeyValuePair of string,string
        // This means can be more than one SSH credentials
        var sshCredentials = (List<KeyValuePair<string, string>>)m_prop[Keys.SSH_CREDENTIALS];
        // Credentials are tried in list order. Each detector opens its own SSH connection, so a
        // credential that matches none of them can cause up to five logins to the host before the
        // next credential is tried.
        foreach(var sshCredential in sshCredentials)
        {
          // For linux Check if the device is ubuntu first
          if(this.DetectUbuntu(sshCredential, m_ipaddr.ToString(), out linuxInfo) && (linuxInfo != null))
          {
            logger.DebugFormat("Searching for Ubuntu Linux device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
            // Flags the host as Linux in the shared property bag before returning, so later steps
            // can see which family matched.
            m_prop[Keys.Linux_DEVICE] = true;
            return linuxInfo;
          }
          // Now check if the device is Redhat or Centos
          else if(this.DetectCentosRedHat(sshCredential, m_ipaddr.ToString(), out linuxInfo) && (linuxInfo != null))
          {
            logger.DebugFormat("Found Centos|Redhat Linux device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
            m_prop[Keys.Linux_DEVICE] = true;
            return linuxInfo;
          }
          // Now check if the device is SuSE
          else if(this.DetectSuse(sshCredential, m_ipaddr.ToString(), out linuxInfo) && (linuxInfo != null))
          {
            logger.DebugFormat("Found Suse Linux device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
            m_prop[Keys.Linux_DEVICE] = true;
            return linuxInfo;
          }
          // Now check if the device is Debian
          // Debian is a distrubition of Linux. Put this near the end as the commands may fail on other platforms
          else if(this.DetectDebian(sshCredential, m_ipaddr.ToString(), out linuxInfo) && (linuxInfo != null))
          {
            logger.DebugFormat("Found Debian Linux device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
            m_prop[Keys.Linux_DEVICE] = true;
            return linuxInfo;
          }
          // Now check if the device is FreeBSD
          // This is Operating system distrubition. Put this last as the commands may fail on other platforms
          else if(this.DetectFreeBSD(sshCredential, m_ipaddr.ToString(), out linuxInfo) && (linuxInfo != null))
          {
            logger.DebugFormat("Found FreeBSD Linux Device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
            m_prop[Keys.Linux_DEVICE] = true;
            return linuxInfo;
          }
          else
          {
            // Falls through to the next credential; no exception from a detector reaches this
            // loop, because the shown detectors catch and log their own.
            logger.DebugFormat("Unable to find a Linux device with ip[{0}] using username [{1}]", m_ipaddr.ToString(), sshCredential.Key);
          }
        }
      }
      else
      {
        logger.DebugFormat("PopulateLinuxSSHCredentials: Property contains no SSH credentials:{0} or Mac device was already found.", m_prop.ContainsKey(Keys.SSH_CREDENTIALS));
      }
      logger.DebugFormat("PopulateLinuxSSHCredentials: end");

      // Reached when nothing matched; returns whatever the last detector called left in its out
      // argument.
      return linuxInfo;
    }

    /// <summary>
    /// Detect if target is an Ubuntu
    /// </summary>
    /// <param name="cred">Single SSH username and Password</param>
    /// <param name="m_ipaddr">IP address of the target</param>
    /// <param name="linuxInfo">Linux Info of the target</param>
    /// <returns>True if Ubuntu was detected</returns>
    private bool DetectUbuntu(KeyValuePair<string, string> cred, string m_ipaddr, out LinuxInfo linuxInfo)
    {
      bool isUbuntu = false;
      linuxInfo = null;

      // Empty defaults matter: the result-building block below only copies fields that are
      // non-empty, so a step that fails leaves that LinuxInfo property untouched.
      string linuxName = "";
      string linuxVersion = "";
      string systemType = "";
      string serverType = "";
      string sshUser = "";
      string sshPass = "";
      try
      {
        logger.DebugFormat("DetectUbuntu: SSH using user:[{0}] password [{1}]", cred.Key, "**********");
        // Password authentication on port 22; the using block disposes the client even when
        // Connect throws.
        using(var sshc = new SshClient(m_ipaddr, 22, cred.Key, cred.Value))
        {
          logger.DebugFormat("DetectUbuntu:Connecting to {0}", m_ipaddr.ToString());
          // An authentication or network failure here throws and is caught by the outer catch, so
          // the method returns false for this credential.
          sshc.Connect();
          if(sshc.IsConnected)
          {
            logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
            // lsb_release -d prints a line like "Description:\tUbuntu 20.04 LTS", and awk keeps
            // the second whitespace-separated field, so the result is "Ubuntu".
            string cmdGetDistribution = "lsb_release -d | awk '{print $2}'";
            try
            {
              logger.DebugFormat("Executing Command [{0}] ", cmdGetDistribution);
              var commandGetDistribution = sshc.CreateCommand(cmdGetDistribution);
              // Caps each remote command at 15 seconds; a timeout throws and lands in the inner
              // catch, which still disconnects cleanly.
              commandGetDistribution.CommandTimeout = TimeSpan.FromSeconds(15);
              commandGetDistribution.Execute();
              // A result counts only when all three hold: exit status 0, nothing on stderr, and
              // non-empty stdout. Through the pipe, the exit status is awk's, so the stderr check
              // is what catches a missing lsb_release.
              if(commandGetDistribution.ExitStatus == 0 && string.IsNullOrEmpty(commandGetDistribution.Error) && !string.IsNullOrEmpty(commandGetDistribution.Result))
              {
                logger.DebugFormat("[{0}]: result [{1}] ", cmdGetDistribution, commandGetDistribution.Result);
                // Get the result we have no errors
                if(commandGetDistribution.Result.Trim().ToLower().Equals("ubuntu"))
                {
                  // Keeps the distribution name with its original casing, for example "Ubuntu";
                  // the comparison above ignores case.
                  linuxName = commandGetDistribution.Result.Trim();
                  logger.DebugFormat("[{0}]: Linux Name:[{1}]", cmdGetDistribution, linuxName);

                  // Same awk trick on "Release:\t20.04", which yields "20.04". If this command
                  // fails, only the version stays empty; detection goes on.
                  string cmdGetUbuntuVersion = "lsb_release -r | awk '{print $2}'";
                  logger.DebugFormat("Executing Command [{0}] ", cmdGetUbuntuVersion);
                  var commandGetUbuntuVersion = sshc.CreateCommand(cmdGetUbuntuVersion);
                  commandGetUbuntuVersion.CommandTimeout = TimeSpan.FromSeconds(15);
                  commandGetUbuntuVersion.Execute();
                  // A failed version query is not fatal: linuxVersion stays empty and Version is
                  // left unset on the result.
                  if(commandGetUbuntuVersion.ExitStatus == 0 && string.IsNullOrEmpty(commandGetUbuntuVersion.Error) && !string.IsNullOrEmpty(commandGetUbuntuVersion.Result))
                  {
                    logger.DebugFormat("[{0}] result [{1}] ", cmdGetUbuntuVersion, commandGetUbuntuVersion.Result);
                    linuxVersion = commandGetUbuntuVersion.Result.Trim();
                    logger.DebugFormat("[{0}]: Linux Version:[{1}]", cmdGetUbuntuVersion, linuxVersion);
                  }
                  else
                  {
                    logger.DebugFormat("[{0}] exit status [{1}] ", cmdGetUbuntuVersion, commandGetUbuntuVersion.ExitStatus);
                    logger.DebugFormat("[{0}] error [{1}] ", cmdGetUbuntuVersion, commandGetUbuntuVersion.Error);
                  }

                  // Check if 32 or 64 bit
                  string cmdGetSystemType = "getconf LONG_BIT";
                  logger.DebugFormat("Executing Command [{0}] ", cmdGetSystemType);
                  var commandGetSystemType = sshc.CreateCommand(cmdGetSystemType);
                  commandGetSystemType.CommandTimeout = TimeSpan.FromSeconds(10);
                  commandGetSystemType.Execute();
                  if(commandGetSystemType.ExitStatus == 0 && string.IsNullOrEmpty(commandGetSystemType.Error) && !string.IsNullOrEmpty(commandGetSystemType.Result))
                  {
                    logger.DebugFormat("[{0}] result [{1}]", cmdGetSystemType, commandGetSystemType.Result);
                    // getconf LONG_BIT prints "64\n" or "32\n", so a substring check is enough;
                    // any other output leaves systemType empty.
                    if(commandGetSystemType.Result.Contains("64"))
                    {
                      systemType = "64";
                      logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                    }
                    else if(commandGetSystemType.Result.Contains("32"))
                    {
                      systemType = "32";
                      logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                    }
                    else
                    {
                      logger.DebugFormat("[{0}]: Error Expecting 64 or 32", cmdGetSystemType);
                    }
                    // Detection succeeds only once getconf itself succeeds, whatever its value. An
                    // Ubuntu host where getconf fails is reported as not detected.
                    isUbuntu = true;
                  }
                  else
                  {
                    logger.DebugFormat("[{0}] exit status [{1}] ", cmdGetSystemType, commandGetSystemType.ExitStatus);
                    logger.DebugFormat("[{0}] error [{1}] ", cmdGetSystemType, commandGetSystemType.Error);
                  }
                }
                else
                {
                  logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Connected and ran [{2}] command Not ubuntu", m_ipaddr.ToString(), cred.Key, cmdGetDistribution);
                }
              }
              else
              {
                logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Connected but failed to run [{2}] command", m_ipaddr.ToString(), cred.Key, cmdGetDistribution);

                logger.DebugFormat("[{0}] exit status [{1}] ", cmdGetDistribution, commandGetDistribution.ExitStatus);
                logger.DebugFormat("[{0}] error [{1}] ", cmdGetDistribution, commandGetDistribution.Error);
              }
            }
            catch(Exception ex)
            {
              // Covers command errors after a successful connect; execution continues to
              // Disconnect and the credentials are still recorded.
              logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Connected but failed to run [{2}] command Exception {3}", m_ipaddr.ToString(), cred.Key, cmdGetDistribution, ex.Message);
            }

            // Disconnect
            logger.DebugFormat("DetectUbuntu: host: {0}, username: {1} Disconneting.", m_ipaddr.ToString(), cred.Key);
            // Disconnects here and the using block then disposes the client. The credentials are
            // kept for any successful connection, but they are only used when detection succeeded.
            sshc.Disconnect();
            sshUser = cred.Key;
            sshPass = cred.Value;
          }
          else
          {
            logger.DebugFormat("DetectUbuntu: Failed to connect using SSH");
          }
        }
      }
      catch(Exception ex)
      {
        logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
      }
      // False here covers every failure path: a failed connect, a thrown exception, a non-Ubuntu
      // name or a failed getconf. linuxInfo stays null.
      if(!isUbuntu)
      {
        logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. unable to detect Ubuntu", m_ipaddr.ToString(), cred.Key);
        return false;
      }
      linuxInfo = new LinuxInfo();
      logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Ubuntu Detected!", m_ipaddr.ToString(), cred.Key);

      // ReportedOs is built from all four values even when some are empty. serverType is never set
      // in this method, so it is always passed as empty here.
      linuxInfo.ReportedOs = GetReportedOs(linuxName, linuxVersion, systemType, serverType);
      linuxInfo.OsName = linuxName;
      // Optional properties are copied only when found, so LinuxInfo keeps its own defaults for
      // anything missing.
      if(!string.IsNullOrEmpty(systemType))
      {
        linuxInfo.OsArchitecture = systemType;
      }
      if(!string.IsNullOrEmpty(linuxName))
      {
        linuxInfo.OsType = GetOSType(linuxName);
      }
      if(!string.IsNullOrEmpty(linuxVersion))
      {
        linuxInfo.Version = linuxVersion;
      }
      if(!string.IsNullOrEmpty(serverType))
      {
        linuxInfo.OtherTypeDescription = serverType;
      }

      // Pass the SSH credentials through to the caller in a CimData object
      if(!string.IsNullOrEmpty(sshUser) || !string.IsNullOrEmpty(sshPass))
      {
        logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Ubuntu Detected! returing SSHCredentialKeys ", m_ipaddr.ToString(), cred.Key);
        // Hands the working login back to the caller as a Login_Info CIM table shaped by
        // SSHCredentialKeys, so later collection can reuse the credential.
        var loginInfo = new Dictionary<string, string>();
        CimHelper.AddDataValue(loginInfo, "UserName", sshUser);
        CimHelper.AddDataValue(loginInfo, "Password", sshPass);
        // Appends to the shared tCims collection; each successful detection adds another
        // Login_Info table.
        CimHelper.AddCimDataTable(this.tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, loginInfo);
      }

      logger.DebugFormat("DetectUbuntu: host: {0}, username: {1}. Ubuntu Detected! ReportedOs: [{2}],OsArchitecture [{3}],OsType [{4}]Version [{5}],serverType [{6}] ", m_ipaddr.ToString(), cred.Key, linuxInfo.ReportedOs, linuxInfo.OsArchitecture, linuxInfo.OsType, linuxInfo.Version, linuxInfo.OtherTypeDescription);
      return true;
    }



    /// <summary>
    /// Detect if target is an Redhat or Centos
    /// </summary>
    /// <param name="cred">Single SSH username and Password</param>
    /// <param name="m_ipaddr">IP address of the target</param>
    /// <param name="linuxInfo">Linux Info of the target</param>
    /// <returns>True if Redhat or Centos was detected</returns>
    private bool DetectCentosRedHat(KeyValuePair<string, string> cred, string m_ipaddr, out LinuxInfo linuxInfo)
    {
      // Same structure as DetectUbuntu, but detection keys on /etc/redhat-release existing and
      // being non-empty rather than on a distribution name.
      bool isCentosRedHat = false;
      linuxInfo = null;

      string linuxName = "";
      string linuxVersion = "";
      string systemType = "";
      string serverType = "";
      string sshUser = "";
      string sshPass = "";
      try
      {
        logger.DebugFormat("DetectCentosRedHat: SSH using user:{0} password [{1}]", cred.Key, "**********");
        using(var sshc = new SshClient(m_ipaddr, 22, cred.Key, cred.Value))
        {
          logger.DebugFormat("DetectCentosRedHat:Connecting to {0}", m_ipaddr.ToString());
          sshc.Connect();
          if(sshc.IsConnected)
          {
            logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
            // cat fails with a non-zero exit and stderr when the file is missing, which rejects
            // hosts that are not in the Red Hat family.
            string cmdRelease = "cat /etc/redhat-release";
            try
            {
              logger.DebugFormat("Executing Command [{0}] ", cmdRelease);
              var commandRelease = sshc.CreateCommand(cmdRelease);
              commandRelease.CommandTimeout = TimeSpan.FromSeconds(15);
              commandRelease.Execute();
              if(commandRelease.ExitStatus == 0 && string.IsNullOrEmpty(commandRelease.Error) && !string.IsNullOrEmpty(commandRelease.Result))
              {
                logger.DebugFormat("[{0}]: Linux Name:[{1}]", cmdRelease, commandRelease.Result);
                // Base name for the family; the word scan below may replace it with centos or
                // almalinux, or extend it to "rhel".
                linuxName = "rh";
                logger.DebugFormat("[{0}]: Linux Name:[{1}]", cmdRelease, linuxName);
                string commandOutput = commandRelease.Result.Trim();
                logger.DebugFormat("[{0}] Parsing out Version [{1}] ", cmdRelease, commandOutput);
                // Finds a whitespace-delimited version whose major part is a single digit 1-9,
                // with up to two dotted parts. "CentOS Linux release 7.9.2009 (Core)" yields
                // "7.9.2009"; a major version of two digits gives no match and leaves the version
                // empty.
                string versionPattern = @"(\s|^)([1-9]{1})(\.[0-9]{1,4}){0,1}(\.[0-9]{1,4}){0,1}(\s|$)";
                Regex rg = new Regex(versionPattern);
                var match = rg.Match(commandOutput);
                if(match.Success)
                {
                  logger.DebugFormat("version [{0}]", match.Value);
                  // Trim removes the surrounding whitespace that the (\s|^) and (\s|$) groups
                  // capture, for example " 6.10 " becomes "6.10".
                  linuxVersion = match.Value.Trim();
                }
                logger.DebugFormat("Linux Version:[{0}]", linuxVersion);
                // "Red Hat Enterprise Linux Server release 6.10 (Santiago)"
                string[] parts = commandOutput.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Builds a comma-joined list of the words only for the debug log below.
                StringBuilder sb = new StringBuilder();
                foreach(var part in parts)
                {
                  sb.Append(part);
                  sb.Append(",");
                }
                logger.DebugFormat("searching in [{0}]", sb);
                // The first matching word wins. For "Red Hat Enterprise Linux Server release 6.10"
                // neither centos nor almalinux appears before "Enterprise", so "rh" becomes
                // "rhel".
                foreach(var part in parts)
                {
                  if(part.Equals("centos", StringComparison.OrdinalIgnoreCase))
                  {
                    linuxName = "centos";
                    break;
                  }
                  else if(part.Equals("almalinux", StringComparison.OrdinalIgnoreCase))
                  {
                    linuxName = "almalinux";
                    break;
                  }
                  else if(part.Equals("enterprise", StringComparison.OrdinalIgnoreCase))
                  {
                    // Appends rather than assigns, so the result is "rhel" only while linuxName is
                    // still "rh".
                    linuxName += "el";
                    break;
                  }
                }
                // A separate scan for an edition suffix, with the first of AS, Enterprise or WS
                // winning. The sample above gives "ES"; a CentOS line with none of them leaves
                // serverType empty.
                foreach(var part in parts)
                {
                  if(part.Equals("as", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "AS";
                    break;
                  }
                  else if(part.Equals("enterprise", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "ES";
                    break;
                  }
                  else if(part.Equals("ws", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "WS";
                    break;
                  }
                }


                // Check if 32 or 64 bit
                string cmdGetSystemType = "getconf LONG_BIT";
                logger.DebugFormat("Executing Command [{0}] ", cmdGetSystemType);
                var commandGetSystemType = sshc.CreateCommand(cmdGetSystemType);
                commandGetSystemType.CommandTimeout = TimeSpan.FromSeconds(10);
                commandGetSystemType.Execute();
                if(commandGetSystemType.ExitStatus == 0 && string.IsNullOrEmpty(commandGetSystemType.Error) && !string.IsNullOrEmpty(commandGetSystemType.Result))
                {
                  logger.DebugFormat("[{0}] result [{1}]", cmdGetSystemType, commandGetSystemType.Result);
                  if(commandGetSystemType.Result.Contains("64"))
                  {
                    systemType = "64";
                    logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                  }
                  else if(commandGetSystemType.Result.Contains("32"))
                  {
                    systemType = "32";
                    logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                  }
                  else
                  {
                    logger.DebugFormat("[{0}]: Error Expecting 64 or 32", cmdGetSystemType);
                  }
                  // As in DetectUbuntu, success needs getconf to run without error even after the
                  // release file matched.
                  isCentosRedHat = true;
                }
                else
                {
                  logger.DebugFormat("[{0}] exit status [{1}] ", cmdGetSystemType, commandGetSystemType.ExitStatus);
                  logger.DebugFormat("[{0}] error [{1}] ", cmdGetSystemType, commandGetSystemType.Error);
                }
              }
              else
              {
                logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Connected but failed to run [{2}] command", m_ipaddr.ToString(), cred.Key, cmdRelease);

                logger.DebugFormat("[{0}] exit status [{1}] ", cmdRelease, commandRelease.ExitStatus);
                logger.DebugFormat("[{0}] error [{1}] ", cmdRelease, commandRelease.Error);
              }
            }
            catch(Exception ex)
            {
              logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Connected but failed to run [{2}] command Exception {3}", m_ipaddr.ToString(), cred.Key, cmdRelease, ex.Message);
            }

            // Disconnect
            logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1} Disconneting.", m_ipaddr.ToString(), cred.Key);
            // Credentials are recorded for any connected session, but they reach tCims only when
            // isCentosRedHat is true.
            sshc.Disconnect();
            sshUser = cred.Key;
            sshPass = cred.Value;
          }
          else
          {
            logger.DebugFormat("DetectCentosRedHat: Failed to connect using SSH");
          }
        }
      }
      catch(Exception ex)
      {
        logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
      }
      if(!isCentosRedHat)
      {
        logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. unable to detect Redhat or centos", m_ipaddr.ToString(), cred.Key);
        return false;
      }
      // Built only on success; unlike DetectUbuntu, serverType can be non-empty here and is stored
      // as OtherTypeDescription.
      linuxInfo = new LinuxInfo();
      logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Centos|RedHat!", m_ipaddr.ToString(), cred.Key);

      linuxInfo.ReportedOs = GetReportedOs(linuxName, linuxVersion, systemType, serverType);
      linuxInfo.OsName = linuxName;
      if(!string.IsNullOrEmpty(systemType))
      {
        linuxInfo.OsArchitecture = systemType;
      }
      if(!string.IsNullOrEmpty(linuxName))
      {
        linuxInfo.OsType = GetOSType(linuxName);
      }
      if(!string.IsNullOrEmpty(linuxVersion))
      {
        linuxInfo.Version = linuxVersion;
      }
      if(!string.IsNullOrEmpty(serverType))
      {
        linuxInfo.OtherTypeDescription = serverType;
      }

      // Pass the SSH credentials through to the caller in a CimData object
      if(!string.IsNullOrEmpty(sshUser) || !string.IsNullOrEmpty(sshPass))
      {
        logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Centos|RedHat Detected! returing SSHCredentialKeys ", m_ipaddr.ToString(), cred.Key);
        var loginInfo = new Dictionary<string, string>();
        CimHelper.AddDataValue(loginInfo, "UserName", sshUser);
        CimHelper.AddDataValue(loginInfo, "Password", sshPass);
        // Adds another Login_Info table to tCims, in the same form as the Ubuntu path.
        CimHelper.AddCimDataTable(this.tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, loginInfo);
      }

      logger.DebugFormat("DetectCentosRedHat: host: {0}, username: {1}. Centos|RedHat Detected! ReportedOs: [{2}],OsArchitecture [{3}],OsType [{4}]Version [{5}],serverType [{6}] ", m_ipaddr.ToString(), cred.Key, linuxInfo.ReportedOs, linuxInfo.OsArchitecture, linuxInfo.OsType, linuxInfo.Version, linuxInfo.OtherTypeDescription);
      return true;
    }

    /// <summary>
    /// Detect if target is SuSE
    /// </summary>
    /// <param name="cred">Single SSH username and Password</param>
    /// <param name="m_ipaddr">IP address of the target</param>
    /// <param name="linuxInfo">Linux Info of the target</param>
    /// <returns>True if SuSE was detected</returns>
    private bool DetectSuse(KeyValuePair<string, string> cred, string m_ipaddr, out LinuxInfo linuxInfo)
    {
      // Same flow again, but it authenticates with keyboard-interactive instead of a plain
      // password and detects on /etc/SuSE-release.
      bool isSuse = false;
      linuxInfo = null;

      string linuxName = "";
      string linuxVersion = "";
      string systemType = "";
      string serverType = "";
      string sshUser = "";
      string sshPass = "";
      try
      {
        logger.DebugFormat("DetectSUSE: SSH using user:{0} password [{1}]", cred.Key, "**********");
        // Keyboard-interactive authentication answers prompts through an event instead of carrying
        // the password itself.
        KeyboardInteractiveAuthenticationMethod keyboardAuth = new KeyboardInteractiveAuthenticationMethod(cred.Key);
        // Stores the password in the instance field passwordSsh before HandleKeyEvent is
        // subscribed and the connection is made. This is state shared across the object, so
        // overlapping calls on one scanner would overwrite it.
        passwordSsh = cred.Value;
        keyboardAuth.AuthenticationPrompt += HandleKeyEvent;
        // This ConnectionInfo overload uses SSH.NET's default port, 22, to match the other
        // detectors.
        ConnectionInfo connectionInfo = new ConnectionInfo(m_ipaddr.ToString(), cred.Key, keyboardAuth);
        // Created outside a using block; the finally below disposes it on every path after
        // construction.
        SshClient sshc = new SshClient(connectionInfo);
        try
        {
          Console.WriteLine("DetectSUSE:Connecting to {0}", m_ipaddr.ToString());
          // An authentication failure throws here; the finally still disposes the client and the
          // outer catch logs the failure.
          sshc.Connect();
          if(sshc.IsConnected)
          {
            logger.DebugFormat("DetectSuse: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
            // /etc/SuSE-release
            string cmdRelease = "cat /etc/SuSE-release";
            try
            {
              logger.DebugFormat("Executing Command [{0}] ", cmdRelease);
              var commandRelease = sshc.CreateCommand(cmdRelease);
              commandRelease.CommandTimeout = TimeSpan.FromSeconds(15);
              commandRelease.Execute();
              if(commandRelease.ExitStatus == 0 && string.IsNullOrEmpty(commandRelease.Error) && !string.IsNullOrEmpty(commandRelease.Result))
              {
                logger.DebugFormat("[{0}]: Linux Name:[{1}]", cmdRelease, commandRelease.Result);
                // The name is fixed rather than parsed; only the version and edition come from the
                // file's text.
                linuxName = "SuSE";
                logger.DebugFormat("[{0}]: Linux Name:[{1}]", cmdRelease, linuxName);
                string commandOutput = commandRelease.Result.Trim();
                logger.DebugFormat("[{0}] Parsing out Version [{1}] ", cmdRelease, commandOutput);
                // Allows a one- or two-digit major version with an optional single dotted part.
                // For output containing " 12.1 " the version is "12.1"; a three-part version such
                // as 12.1.2 is not matched.
                string versionPattern = @"(\s|^)([1-9]{1}[0-9]{0,1})(\.[0-9]{1,4}){0,1}(\s|$)";
                Regex rg = new Regex(versionPattern);
                var match = rg.Match(commandOutput);
                if(match.Success)
                {
                  logger.DebugFormat("version [{0}]", match.Value);
                  linuxVersion = match.Value.Trim();
                }
                logger.DebugFormat("Linux Version:[{0}]", linuxVersion);
                string[] parts = commandOutput.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                StringBuilder sb = new StringBuilder();
                foreach(var part in parts)
                {
                  sb.Append(part);
                  sb.Append(",");
                }
                logger.DebugFormat("Searching in [{0}]", sb);
                // Same first-word-wins edition scan as the Red Hat path; an "Enterprise" word in
                // the file gives "ES".
                foreach(var part in parts)
                {
                  if(part.Equals("as", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "AS";
                    break;
                  }
                  else if(part.Equals("enterprise", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "ES";
                    break;
                  }
                  else if(part.Equals("ws", StringComparison.OrdinalIgnoreCase))
                  {
                    serverType = "WS";
                    break;
                  }
                }
                // Check if 32 or 64 bit
                string cmdGetSystemType = "getconf LONG_BIT";
                logger.DebugFormat("Executing Command [{0}] ", cmdGetSystemType);
                var commandGetSystemType = sshc.CreateCommand(cmdGetSystemType);
                commandGetSystemType.CommandTimeout = TimeSpan.FromSeconds(10);
                commandGetSystemType.Execute();
                if(commandGetSystemType.ExitStatus == 0 && string.IsNullOrEmpty(commandGetSystemType.Error) && !string.IsNullOrEmpty(commandGetSystemType.Result))
                {
                  logger.DebugFormat("[{0}] result [{1}]", cmdGetSystemType, commandGetSystemType.Result);
                  if(commandGetSystemType.Result.Contains("64"))
                  {
                    systemType = "64";
                    logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                  }
                  else if(commandGetSystemType.Result.Contains("32"))
                  {
                    systemType = "32";
                    logger.DebugFormat("[{0}]: Linux systemType:[{1}]", cmdGetSystemType, systemType);
                  }
                  else
                  {
                    logger.DebugFormat("[{0}]: Error Expecting 64 or 32", cmdGetSystemType);
                  }

                  // Success again depends on getconf succeeding, not on the architecture value it
                  // reports.
                  isSuse = true;
                }
                else
                {
                  logger.DebugFormat("[{0}] exit status [{1}] ", cmdGetSystemType, commandGetSystemType.ExitStatus);
                  logger.DebugFormat("[{0}] error [{1}] ", cmdGetSystemType, commandGetSystemType.Error);
                }
              }
              else
              {
                logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. Connected but failed to run [{2}] command", m_ipaddr.ToString(), cred.Key, cmdRelease);
                logger.DebugFormat("[{0}] exit status [{1}] ", cmdRelease, commandRelease.ExitStatus);
                logger.DebugFormat("[{0}] error [{1}] ", cmdRelease, commandRelease.Error);
              }
            }
            catch(Exception ex)
            {
              logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. Connected but failed to run [{2}] command Exception {3}", m_ipaddr.ToString(), cred.Key, cmdRelease, ex.Message);
            }

            // Disconnect
            logger.DebugFormat("DetectSUSE: host: {0}, username: {1} Disconneting.", m_ipaddr.ToString(), cred.Key);
            // Disconnects before the finally disposes the client, then keeps the credentials for
            // the result block.
            sshc.Disconnect();
            sshUser = cred.Key;
            sshPass = cred.Value;
            logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), cred.Key);
          }
          else
          {
            logger.DebugFormat("DetectSUSE: Failed to connect using SSH");
          }
        }
        finally
        {
          // sshc was assigned just before this try, so the check always passes; disposal happens
          // whether the commands succeed, fail or throw.
          if(sshc != null)
            sshc.Dispose();
        }
      }
      catch(Exception ex)
      {
        logger.DebugFormat("DetectSUSE: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), cred.Key, ex.Message);
      }
      // False whenever connect, the release-file read or getconf failed; linuxInfo stays null in
      // those cases.
      if(!isSuse)
      {
        logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. unable to detect SUSE", m_ipaddr.ToString(), cred.Key);
        return false;
      }
      linuxInfo = new LinuxInfo();
      logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. SUSE Detected!", m_ipaddr.ToString(), cred.Key);

      linuxInfo.ReportedOs = GetReportedOs(linuxName, linuxVersion, systemType, serverType);
      linuxInfo.OsName = linuxName;
      if(!string.IsNullOrEmpty(systemType))
      {
        linuxInfo.OsArchitecture = systemType;
      }
      if(!string.IsNullOrEmpty(linuxName))
      {
        linuxInfo.OsType = GetOSType(linuxName);
      }
      if(!string.IsNullOrEmpty(linuxVersion))
      {
        linuxInfo.Version = linuxVersion;
      }
      if(!string.IsNullOrEmpty(serverType))
      {
        linuxInfo.OtherTypeDescription = serverType;
      }

      // Pass the SSH credentials through to the caller in a CimData object
      if(!string.IsNullOrEmpty(sshUser) || !string.IsNullOrEmpty(sshPass))
      {
        logger.DebugFormat("DetectSuse: host: {0}, username: {1}. SuSE Detected! returing SSHCredentialKeys ", m_ipaddr.ToString(), cred.Key);
        var loginInfo = new Dictionary<string, string>();
        CimHelper.AddDataValue(loginInfo, "UserName", sshUser);
        CimHelper.AddDataValue(loginInfo, "Password", sshPass);
        // Appends the keyboard-interactive login that worked as another Login_Info table in tCims.
        CimHelper.AddCimDataTable(this.tCims, "Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, loginInfo);
      }

      logger.DebugFormat("DetectSUSE: host: {0}, username: {1}. SUSE Detected! ReportedOs: [{2}],OsArchitecture [{3}],OsType [{4}]Version [{5}],serverType [{6}] ", m_ipaddr.ToString(), cred.Key, linuxInfo.ReportedOs, linuxInfo.OsArchitecture, linuxInfo.OsType, linuxInfo.Version, linuxInfo.OtherTypeDescription);
      // Returns true only with a filled LinuxInfo, which the caller checks for null before it
      // accepts the match.
      return true;
    }

  }
}
