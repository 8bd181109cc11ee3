using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.module.asset;
using dradaria.agent.probe;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Windows PC stand-in on 127.0.0.2 (stubs/WindowsPc, windows10.json), found and described through WMI.
    /// </summary>
    public class WindowsPcTests
    {
        private const string TAG = "6f1c2a9e-4b7d-4c1e-9a3f-2d8e5b0c7a41-20240315-101502";

        [Fact]
        public void WindowsScanSubmitsThePc()
        {
            // SelectMany flattens the asset lists of every result, so Assert.Single fails unless
            // the whole scan produced exactly one asset.
            var asset = Assert.Single(new Job("127.0.0.2").Run().SelectMany(r => r.Assets));

            Assert.Equal("DESKTOP-7QK2M4N", asset.HostName);
            // Single throws if the tag key is missing or appears more than once among the
            // key-value pairs.
            Assert.Equal(TAG, asset.KeyValuePairs.Single(p => p.Key == "NcentralTag").Value);
            Assert.Equal(new[] { "Microsoft Windows 10 Pro" }, Job.Values(asset, "OperatingSystem", "ReportedOS"));
            Assert.Equal(new[] { "BBBBB-BBBBB-BBBBB-BBBBB-BBBBB - Partial Key: T83GX" }, Job.Values(asset, "OperatingSystem", "LicenseKey"));
            Assert.Equal(new[] { "VOLUME_KMSCLIENT" }, Job.Values(asset, "OperatingSystem", "LicenseType"));
            // Job.Values returns one entry per record of the named table, so two entries mean two
            // memory records, each mapped to DDR4 (memory type code 26 in the mapping test below).
            Assert.Equal(new[] { "DDR4", "DDR4" }, Job.Values(asset, "Memory", "Type"));
            // The value is a multiple of ten, which matches the rounding that RoundNumber applies
            // in its test below.
            Assert.Equal(new[] { "2500" }, Job.Values(asset, "Processor", "MaxClockSpeed"));
            Assert.Equal(new[] { "0025_38B3_11A0_4D2E.", "ZN1E4K2P" }, Job.Values(asset, "MediaAccessDevice", "SerialNumber"));
            Assert.Equal(new[] { "NVMe Samsung SSD 980 500GB", "ST1000DM010-2EP102" }, Job.Values(asset, "MediaAccessDevice", "Model"));
            // Each executable name is a quoted file name, in the form that GetExeName produces
            // from a service path.
            Assert.Equal(new[] { "\"spoolsv.exe\"", "\"sqlservr.exe\"" }, Job.Values(asset, "CIMService", "ExecutableName"));
            // Update entries and empty names must already be filtered out of the uninstall list,
            // following the rule tested in IsNotHotFix below.
            Assert.DoesNotContain(Job.Values(asset, "Application", "DisplayName"), n => n.StartsWith("Security Update") || n == "");
            Assert.Contains("Google Chrome", Job.Values(asset, "Application", "DisplayName"));
            Assert.Equal(new[] { "SQLEXPRESS" }, Job.Values(asset, "sql_wmi_commands", "instancename"));
            Assert.Equal(new[] { "True" }, Job.Values(asset, "cimdiscoveryhealth", "wmi"));
            Assert.Equal(new[] { "True" }, Job.Values(asset, "cimdiscoveryhealth", "registryqueries"));
            // Each listed table must be present and non-empty. A table that is present but has no
            // records fails this check.
            foreach (string table in new[] { "ComputerSystem", "NetworkAdapter", "NetworkAdapterConfiguration", "LogicalDevice", "PatchOther",
                                             "DotNetVersion", "FolderForShare", "Printer", "BIOS", "Motherboard" })
                Assert.Contains(asset.CimData, c => c.CimTableName == table && c.CimRecords.Length > 0);
        }

        [Theory]
        [InlineData("Passw0rd!", true)]
        [InlineData("wrong", false)]
        public void PrecheckTellsWhetherWmiAndRegistryAnswer(string password, bool accessible)
        {
            Job.WithSetting("AgentPassword", password, () =>
            {
                // The scanner gets no discover services, an empty list and settings that disable
                // SNMP, so the prechecks depend only on WMI and registry access.
                var scanner = new NAAssetScanner(IPAddress.Parse("127.0.0.2"), new T_DiscoverService[0], new ArrayList(),
                                                 new Hashtable { { "SNMPEnabled", "false" } }, "Immediate", false);
                string wmiMessage, registryMessage;
                // For a given password, both prechecks are expected to give the same outcome.
                Assert.Equal(accessible, scanner.WMIPrecheck(out wmiMessage));
                Assert.Equal(accessible, scanner.RegQueryPrecheck(out registryMessage));
                // Only the WMI message text is checked. The registry message is captured but not
                // asserted.
                Assert.Contains(accessible ? "WMI queries accessible" : "WMI queries not accessible", wmiMessage);
            });
        }

        [Fact]
        public void VersionHandlerReadsTheProbesRows()
        {
            var results = new Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList>();
            var connection = new WMIConnection { UserName = "Administrator", Password = "Passw0rd!", HostName = "127.0.0.2" };
            // Scan fills the results dictionary, keyed by WMI query, and returns true on success.
            // Both handler calls below read only from this dictionary, so Scan must run first.
            Assert.True(new NAWmiProbe(true).Scan(connection, IPAddress.Parse("127.0.0.2"), ref results));

            var computer = new Dictionary<string, string>();
            var adapter = new Dictionary<string, string>();
            new TortaLixVersionHandler().PopulateProductNumberIfPossible(results, ref computer, "127.0.0.2", Log);
            new TortaLixVersionHandler().PopulatePNPDeviceIDIfPossible(results, ref adapter, "127.0.0.2", Log);
            // The two handlers write different keys: a lower-case "productnumber" here and
            // "Description" in the adapter dictionary.
            Assert.Equal("0A7F", computer["productnumber"]);
            Assert.NotEmpty(adapter["Description"]);
        }

        [Theory]
        [InlineData(@"C:\Windows\System32\spoolsv.exe", "\"spoolsv.exe\"")]
        [InlineData(@"C:\Windows\system32\svchost.exe -k netsvcs -p", "\"svchost.exe\"")]
        [InlineData(@"""C:\Program Files\Microsoft SQL Server\MSSQL\Binn\sqlservr.exe"" -sSQLEXPRESS", "\"sqlservr.exe\"")]
        [InlineData("", "")]
        [InlineData("svchost.exe -k netsvcs", "\"svchost.exe\"")]
        [InlineData(@"""C:\Apps\tool.exe", "\"tool.exe\"")]
        public void GetExeNameTakesTheFileOfAServicePath(string path, string expected)
        {
            // Taken together, the cases show that the directory is stripped, arguments after the
            // executable are dropped, a leading quote is removed even when it is unbalanced, and
            // empty input gives empty output rather than a pair of quotes.
            Assert.Equal(expected, NAAssetScanner.GetExeName(path, Log));
        }

        [Fact]
        public void TeamViewerIdIsReadInItsClientIdForm()
        {
            string log = Path.GetTempFileName();
            // A single log line in which the id follows "ClientID =".
            File.WriteAllText(log, "2024/03/15 10:15:02.123  1234  5678 S0   ClientID = 123456789\n");
            string id = null;

            // id starts as null and is passed by ref. A true return means it was filled from the
            // log.
            Assert.True(TeamViewerHelper.GetTeamviewerVersionID(log, ref id));
            Assert.Equal("123456789", id);
            File.Delete(log);
        }

        [Theory]
        [InlineData("svchost.exe -k netsvcs", "\"svchost.exe\"")]
        [InlineData("C:/tools/run.exe -x", "\"run.exe\"")]
        [InlineData("beep.sys", "\"beep.sys\"")]
        [InlineData("start.bat now", "\"start.bat\"")]
        [InlineData("C:/drivers/beep.dll", "\"beep.dll\"")]
        public void ParsExeFindsTheExecutableByItsExtension(string path, string expected)
        {
            // The executable is found by its extension (.exe, .sys, .bat or .dll), and forward
            // slashes act as path separators just as backslashes do.
            Assert.Equal(expected, NAAssetScanner.ParsExe(path, Log));
        }

        [Theory]
        [InlineData("Microsoft Corporation", "Security Update for Microsoft Office 2016 (KB5002467)", false)]
        [InlineData("Microsoft Corporation", "Update for Windows 10 for x64-based Systems (KB4023057)", false)]
        [InlineData("Microsoft Corporation", "Hotfix for Microsoft .NET Framework 4.8 (KB4087364)", false)]
        [InlineData("Microsoft Corporation", "Hotfix for Windows Server 2012 R2", false)]
        [InlineData("Microsoft Corporation", "Microsoft Edge", true)]
        [InlineData("Google LLC", "Security Update for Google Chrome", true)]
        public void IsNotHotFixDropsMicrosoftUpdatesFromTheUninstallList(string publisher, string name, bool kept)
        {
            // Removal depends on the publisher: the same "Security Update" prefix from another
            // publisher is kept.
            Assert.Equal(kept, Invoke<bool>("IsNotHotFix", publisher, name));
        }

        [Theory]
        [InlineData("FormateOSName", "Microsoft\u00ae Windows Server\u00ae 2008 Standard", "Microsoft Windows Server 2008 Standard")]
        [InlineData("FormateOSName", "Microsoft Windows Vista\u2122 Business", "Microsoft Windows Vista Business")]
        [InlineData("MappingOS", "Microsoft Windows 10 Pro", "Microsoft Windows 10 Pro")]
        [InlineData("MappingOS", "Novell NetWare 5.70.04", "Novell Netware 6.5 sp4")]
        [InlineData("MappingOS", "Darwin Kernel Version 11.4.2", "Mac OS X v10.7.5")]
        [InlineData("GetChassisName", "3", "Desktop")]
        [InlineData("GetChassisName", "10", "Notebook")]
        [InlineData("GetChassisName", "99", "Unknown")]
        [InlineData("GetMemoryType", "26", "DDR4")]
        [InlineData("GetMemoryType", "0", "Unknown")]
        [InlineData("FilterIPv6", "127.0.0.2,fe80::1,10.1.2.3", "127.0.0.2,10.1.2.3")]
        public void WmiValuesAreMappedAsReported(string method, string input, string expected)
        {
            // Every method here takes one string. FormateOSName strips registered and trademark
            // signs, MappingOS rewrites some non-Windows strings to fixed names, unknown codes map
            // to "Unknown", and FilterIPv6 drops IPv6 entries while keeping the order of the rest.
            Assert.Equal(expected, Invoke<string>(method, input));
        }

        [Theory]
        [InlineData("2496", "2500")]
        [InlineData("2395", "2400")]
        [InlineData("2385", "2380")]
        public void RoundNumberRoundsClockSpeedsToTensHalfToEven(string speed, string expected)
        {
            // The value is divided by ten and rounded half to even: 2385 gives 238.5, which rounds
            // to 238 and so 2380, while 2395 gives 239.5, which rounds to 240 and so 2400. 2496
            // gives 249.6, which rounds to 250 and so 2500.
            Assert.Equal(expected, Invoke<string>("RoundNumber", speed, 10));
        }

        private static readonly IAgentLog Log = new AgentLog(log4net.LogManager.GetLogger(typeof(WindowsPcTests)));

        private static T Invoke<T>(string method, params object[] args)
        {
            // A fresh default-constructed scanner is used for each call, so no state carries over
            // between cases.
            return Invoke<T>(new NAAssetScanner(), method, args);
        }

        private static T Invoke<T>(NAAssetScanner scanner, string method, object[] args)
        {
            // GetMethod searches only non-public instance methods. It returns null for a name it
            // cannot find and throws for an overloaded name. Exceptions thrown by the invoked
            // method arrive wrapped in TargetInvocationException, and the cast fails if T differs
            // from the method's return type.
            return (T)typeof(NAAssetScanner).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scanner, args);
        }
    }
}
