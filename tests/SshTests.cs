/*
 * Tests SSH discovery: whole jobs with lists of credentials, the Linux and Mac detectors run
 * against a fake user's home, and the output capture of PlinkSSH. MakeFakeHost rewrites that
 * home's etc and bin folders before each detector case. FakeHostScanner then builds a scanner that
 * logs in as the fake user, with the private tCims list set to an empty list by reflection. The
 * detector cases share one home, so each relies on MakeFakeHost clearing what the case before left
 * behind.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Linux server at 127.0.0.4 (Debian's sshd, stubs/sshd): assetscan logs into this Debian machine;
    /// assetfake reads /etc/FILE from its home's etc/ and finds commands in its home's bin/ first, so a test
    /// shows the detection the release files and command output of other kinds of host.
    /// </summary>
    public class SshTests
    {
        private const string Host = "127.0.0.4";
        private const string User = "assetscan";
        private const string Password = "Scan-4-pass";
        private const string FakeUser = "assetfake";
        private const string FakePassword = "Fake-4-pass";
        private const string FakeHome = "/home/assetfake";

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LinuxServerIsDescribedWithTheCredentialThatWorks(bool rightOneSecond)
        {
            // The wrong password always comes first, so the job must get past a failing login.
            // Only the true case adds a working one after it.
            var credentials = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(User, "wrong") };
            if (rightOneSecond)
                credentials.Add(new KeyValuePair<string, string>(User, Password));
            var job = new Job(Host);
            job.Properties[Keys.SSH_CREDENTIALS] = credentials;

            // Responses without assets are skipped, and exactly one asset must come from the rest.
            T_AssetData asset = job.Run().Where(r => r.Assets != null).SelectMany(r => r.Assets).Single();

            // The expected version is read from the local /etc/debian_version, the machine the
            // summary says the scan logs into.
            string debian = File.ReadAllText("/etc/debian_version").Trim();
            // ssh health is True in both cases, so it does not show a login worked; the OS and
            // login tables do.
            Assert.Equal("True", Job.Values(asset, "cimdiscoveryhealth", "ssh").Single());
            if (rightOneSecond)
            {
                // ReportedOS joins kind, version and bits with double spaces, the same form the
                // detector cases below expect.
                Assert.Equal("Debian  version " + debian + "  - 64", Job.Values(asset, "OperatingSystem", "ReportedOS").Single());
                Assert.Equal(debian, Job.Values(asset, "OperatingSystem", "Version").Single());
                Assert.Equal("64", Job.Values(asset, "OperatingSystem", "OSArchitecture").Single());
                Assert.Equal("85", Job.Values(asset, "OperatingSystem", "OSType").Single());
                // Login_Info keeps the password that worked and none that failed.
                Assert.Contains(Password, Job.Values(asset, "Login_Info", "Password"));
                Assert.DoesNotContain("wrong", Job.Values(asset, "Login_Info", "Password"));
            }
            else
            {
                Assert.DoesNotContain("Debian", Job.Values(asset, "OperatingSystem", "ReportedOS").Single());
                // With no working credential, Login_Info has no user name.
                Assert.Empty(Job.Values(asset, "Login_Info", "UserName"));
            }
        }

        /// <summary>
        /// What the Linux detectors (Ubuntu, Red Hat/CentOS, SuSE, Debian, then FreeBSD by os-release) make of
        /// a host's files and commands; a bin/ entry is the body of a shell script.
        /// </summary>
        [Theory]
        [InlineData("bin/lsb_release", "case $1 in -d) printf 'Description:\\tUbuntu 22.04.3 LTS\\n';; *) printf 'Release:\\t22.04\\n';; esac", null, "Ubuntu  version 22.04  - 64", "84")]
        [InlineData("etc/redhat-release", "CentOS Linux release 7.9.2009 (Core)", null, "centos  version 7.9.2009  - 64", "83")]
        [InlineData("etc/redhat-release", "Red Hat Enterprise Linux Server release 6.10 (Santiago)", null, "rhel ES  version 6.10  - 64", "81")]
        [InlineData("etc/redhat-release", "AlmaLinux release 9.3 (Shamrock Pampas Cat)", "echo 32", "almalinux  version 9.3  - 32", "86")]
        [InlineData("etc/redhat-release", "Rocky Linux release 10.0 (Red Quartz)", null, "rh  - 64", "80")]
        [InlineData("etc/SuSE-release", "SUSE Linux Enterprise Server 11 (x86_64)\nVERSION = 11\nPATCHLEVEL = 4", null, "SuSE ES  version 11  - 64", "82")]
        [InlineData("etc/debian_version", "bookworm/sid", "echo undefined", "Debian ", "85")]
        [InlineData("etc/os-release", "NAME=FreeBSD\nVERSION=\"13.2-RELEASE\"\nVERSION_ID=\"13.2\"\nID=freebsd", null, "FreeBSD  version \"13.2-RELEASE\"  - 64", "9999")]
        [InlineData("etc/os-release", "NAME=FreeBSD\nID=freebsd", null, null, null)]
        public void LinuxKindVersionAndBitsComeFromTheHostsOutput(string file, string text, string getconf, string reportedOs, string osType)
        {
            // getconf is faked per case: null leaves no script, and those cases expect 64. "echo
            // 32" gives 32, while "echo undefined" drops the version and bits from ReportedOS.
            MakeFakeHost(file, text, "bin/getconf", getconf);
            NAAssetScanner scanner = FakeHostScanner();

            // The last case, os-release without a version, expects null.
            LinuxInfo info = scanner.PopulateLinuxSShCredentials();

            Assert.Equal(reportedOs, info?.ReportedOs);
            Assert.Equal(osType, info?.OsType);
            List<T_CimData> tables = (List<T_CimData>)typeof(NAAssetScanner).GetField("tCims", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scanner);
            // Login_Info must be added exactly when a detector produced info.
            Assert.Equal(info != null, tables.Any(t => t.CimTableName == "Login_Info"));
        }

        [Theory]
        [InlineData("printf 'ProductName:\\tmacOS\\nProductVersion:\\t14.2.1\\nBuildVersion:\\t23C71\\n'", "Mac OS X 14.2.1", "14.2.1", null)]
        [InlineData("printf 'ProductName:\\tMac OS X Server\\nProductVersion:\\t10.6.8\\nBuildVersion:\\t10K549\\n'", "Mac OS X 10.6.8", "10.6.8", "Server")]
        [InlineData(null, null, null, null)]
        public void MacIsToldBySwVers(string swVers, string osName, string version, string otherDesc)
        {
            // Null text writes no sw_vers script, the case where all three fields are expected
            // null.
            MakeFakeHost("bin/sw_vers", swVers);
            NAAssetScanner scanner = FakeHostScanner();

            // The private method returns an object whose osName, version and otherDesc are public
            // fields, read here by reflection.
            object info = typeof(NAAssetScanner).GetMethod("PopulateMacSSHCredentials", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scanner, null);

            // Both product names are reported as Mac OS X plus the version, and "Server" shows up
            // only in otherDesc.
            Assert.Equal(osName, info.GetType().GetField("osName").GetValue(info));
            Assert.Equal(version, info.GetType().GetField("version").GetValue(info));
            Assert.Equal(otherDesc, info.GetType().GetField("otherDesc").GetValue(info));
        }

        /// <summary>
        /// PlinkSSH runs plink.exe from the cache folder: here a script that prompts, reads the commands up to "exit",
        /// then writes its output and ends.
        /// </summary>
        [Fact]
        public void PlinkGivesAllTheOutputOfTheSession()
        {
            // The fake plink is a shell script named plink.exe placed in the cache folder, the
            // folder PlinkSSH runs it from.
            string plink = Path.Combine(Utility.GetCacheFolder(), "plink.exe");
            Directory.CreateDirectory(Utility.GetCacheFolder());
            // The script prints 50000 lines after it reads exit. With the ready line that makes
            // 50001, so a lower count means output was lost.
            File.WriteAllText(plink, "#!/bin/sh\necho ready\nwhile read l; do [ \"$l\" = exit ] && break; done\nseq 1 50000\n");
            Process.Start("chmod", "+x " + plink).WaitForExit();
            AgentLog log = new AgentLog(log4net.LogManager.GetLogger(typeof(SshTests)));

            // RequestInfo is private and takes host, user, password, the commands and a log.
            var output = (List<string>)typeof(PlinkSSH).GetMethod("RequestInfo", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new PlinkSSH(log), new object[] { Host, User, Password, new[] { "uname" }, log });

            Assert.Equal(50001, output.Count);
            File.Delete(plink);
        }

        /// <summary>
        /// Empties assetfake's etc/ and bin/ and puts there the given files (path, text; none when text is null).
        /// </summary>
        private static void MakeFakeHost(params string[] filesAndTexts)
        {
            // Both folders are deleted and recreated, so files from an earlier case cannot reach
            // the next.
            foreach (string dir in new[] { "etc", "bin" })
            {
                if (Directory.Exists(Path.Combine(FakeHome, dir)))
                    Directory.Delete(Path.Combine(FakeHome, dir), true);
                Directory.CreateDirectory(Path.Combine(FakeHome, dir));
            }
            // Arguments come as pairs of path then text, so their count must be even.
            for (int i = 0; i < filesAndTexts.Length; i += 2)
            {
                string path = Path.Combine(FakeHome, filesAndTexts[i]), text = filesAndTexts[i + 1];
                if (text == null)
                    continue;
                // Files outside bin/ get the text plus a newline. bin/ entries become sh scripts
                // made executable.
                if (!filesAndTexts[i].StartsWith("bin/"))
                {
                    File.WriteAllText(path, text + "\n");
                    continue;
                }
                File.WriteAllText(path, "#!/bin/sh\n" + text + "\n");
                // WaitForExit makes sure chmod has finished before the scanner runs the script.
                Process.Start("chmod", "+x " + path).WaitForExit();
            }
        }

        private static NAAssetScanner FakeHostScanner()
        {
            Hashtable properties = new Hashtable();
            properties[Keys.SSH_CREDENTIALS] = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(FakeUser, FakePassword) };
            NAAssetScanner scanner = new NAAssetScanner(IPAddress.Parse(Host), null, null, properties, "Immediate", false);
            // the tables a scan starts with
            typeof(NAAssetScanner).GetField("tCims", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scanner, new List<T_CimData>());
            return scanner;
        }
    }
}
