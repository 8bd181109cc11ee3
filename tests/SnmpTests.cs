/*
 * Checks SNMP discovery against a local snmpd: whole jobs, the per-profile credential check, what
 * ScanSNMP collects, and the private helpers that map drive types, logical drives and MAC
 * addresses. Community and User build v1/v2c and v3 profiles on port 161 with a 500 timeout.
 * Properties wraps the profiles in the hashtable a scanner reads, and ScanJob copies that
 * hashtable into a job and runs it. Private members are reached by reflection, so the names used
 * here must match the scanner's.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SNMP against the snmpd that .ci/run starts on 127.0.0.3 (stubs/snmpd/snmpd.conf).
    /// </summary>
    public class SnmpTests
    {
        private const string Device = "127.0.0.3";

        /// <summary>
        /// The community string is also the profile's ID and Name. SNMPRetry 0 means a failing
        /// profile is tried once.
        /// </summary>
        private static SnmpDiscoveryConfig Community(string version, string community)
        {
            return new SnmpDiscoveryConfig
            {
                Version = version, ID = community, Name = community,
                snmpV1V2Properties = new SnmpProperties { SNMPCommunity = community, SNMPPort = 161, SNMPRetry = 0, SNMPTimeout = 500 }
            };
        }

        /// <summary>
        /// The profile carries only v3 properties. SetUser fills them, and UserCheck also uses
        /// SetUser on a bare SnmpProperties.
        /// </summary>
        private static SnmpDiscoveryConfig User(string user, string auth, string authPassword, string priv, string privPassword)
        {
            SnmpDiscoveryConfig profile = new SnmpDiscoveryConfig { Version = "3", ID = user, Name = user, snmpV3Properties = new SNMPV3Properties() };
            SetUser(profile.snmpV3Properties, user, auth, authPassword, priv, privPassword);
            return profile;
        }

        private static void SetUser(SNMPV3Properties v3, string user, string auth, string authPassword, string priv, string privPassword)
        {
            v3.snmpV3UserName = user;
            v3.snmpContextName = string.Empty;
            v3.snmpV3AuthType = auth;
            v3.snmpV3AuthPassword = authPassword;
            v3.snmpV3EncryptionType = priv;
            v3.snmpV3EncryptionPassword = privPassword;
            v3.snmpV3Port = 161;
            v3.snmpV3Timeout = 500;
        }

        private static Hashtable Properties(params SnmpDiscoveryConfig[] profiles)
        {
            Hashtable properties = new Hashtable();
            properties["SNMPEnabled"] = "true";
            // The profiles are stored as a List under the discovery config key, in the order they
            // were passed.
            properties[Keys.SNMP_DISCOVERYCONFIG] = profiles.ToList();
            return properties;
        }

        private static T_AssetData ScanJob(params SnmpDiscoveryConfig[] profiles)
        {
            Job job = new Job(Device);
            foreach (DictionaryEntry property in Properties(profiles))
                job.Properties[property.Key] = property.Value;
            // The job must give exactly one non-completion response, and that response exactly one
            // asset. Either count being off fails the test.
            return Assert.Single(job.Run(), r => !r.Complete).Assets.Single();
        }

        private static NAAssetScanner Scanner(Hashtable properties)
        {
            return new NAAssetScanner(IPAddress.Parse(Device), new T_DiscoverService[0], new ArrayList(), properties, "Immediate");
        }

        [Fact]
        public void V2cJobSubmitsTheDeviceFromItsWalk()
        {
            // The wrong community comes first. A result naming the second one shows the job moved
            // past a failing profile.
            T_AssetData asset = ScanJob(Community("2", "wrong"), Community("2", "dradaria"));

            Assert.Equal(new[] { "2" }, Job.Values(asset, "snmpdiscoveryresult", "version"));
            Assert.Equal(new[] { "dradaria" }, Job.Values(asset, "snmpdiscoveryresult", "community"));
            Assert.StartsWith("Linux", Job.Values(asset, "OperatingSystem", "ReportedOS").Single());
            Assert.Contains("127.0.0.1", Job.Values(asset, "NetworkAdapterConfiguration", "IPAddresses"));
            // The pattern wants six lowercase hex pairs joined by colons, unlike the uppercase
            // form TryParseMAC returns.
            Assert.Contains(Job.Values(asset, "NetworkAdapter", "MACAddress"), mac => System.Text.RegularExpressions.Regex.IsMatch(mac, "^([0-9a-f]{2}:){5}[0-9a-f]{2}$"));
            Assert.NotEmpty(Job.Values(asset, "Processor", "Name"));
            Assert.True(long.Parse(Job.Values(asset, "ComputerSystem", "TotalPhysicalMemory").Single()) > 0);
            Assert.Contains("/", Job.Values(asset, "LogicalDevice", "VolumeName"));
            Assert.Contains("snmpd", Job.Values(asset, "CIMService", "ServiceName"));
            Assert.Contains("lo", Job.Values(asset, "Interface", "InterfacePort"));
            // The health table must hold a single True under snmp.
            Assert.Equal(new[] { "True" }, Job.Values(asset, "cimdiscoveryhealth", "snmp"));
        }

        [Fact]
        public void V3JobTakesTheFirstUserThatAnswersBeforeAnyCommunity()
        {
            // Both communities would answer, yet version 3 and user md5des are expected, so the v3
            // users win over them. shaaes carries a wrong auth password, so the next user is the
            // one that answers.
            T_AssetData asset = ScanJob(Community("1", "dradaria"), Community("2", "dradaria"),
                User("shaaes", "SHA1", "not-the-password", "AES 128", "shaaespriv"), User("md5des", "MD5", "md5desauth", "DES 56", "md5despriv"));

            Assert.Equal(new[] { "3" }, Job.Values(asset, "snmpdiscoveryresult", "version"));
            Assert.Equal(new[] { "md5des" }, Job.Values(asset, "snmpdiscoveryresult", "userName"));
            Assert.StartsWith("Linux", Job.Values(asset, "OperatingSystem", "ReportedOS").Single());
            Assert.NotEmpty(Job.Values(asset, "CIMService", "ServiceName"));
        }

        [Theory]
        [InlineData("1", "dradaria", true)]
        [InlineData("2", "dradaria", true)]
        [InlineData("2", "wrong", false)]
        [InlineData("2", "ifonly", false)] // sysObjectID is noSuchObject outside this community's view
        public void CommunityCheck(string version, string community, bool works)
        {
            SnmpProperties profile = Community(version, community).snmpV1V2Properties;
            // Community sets Version only on the outer config, so the inner properties get
            // SNMPVersion here before the check reads them.
            profile.SNMPVersion = version;
            SnmpProperties found;

            // The check takes the version number and the profile. On success found is that same
            // profile object, on failure null.
            Assert.Equal(works, Scanner(new Hashtable()).checkSnmpSuccessfulConfiguration(2, profile, out found));
            Assert.Equal(works ? profile : null, found);
        }

        [Theory]
        [InlineData("md5des", "MD5", "md5desauth", "DES 56", "md5despriv", true)]
        [InlineData("shaaes", "SHA1", "shaaesauth", "AES 128", "shaaespriv", true)]
        [InlineData("shaaes", "SHA1", "md5desauth", "AES 128", "shaaespriv", false)]
        [InlineData("shaaes", "SHA1", "shaaesauth", "none", "", false)] // below the user's authPriv level
        public void UserCheck(string user, string auth, string authPassword, string priv, string privPassword, bool works)
        {
            SnmpProperties profile = new SnmpProperties();
            // SetUser writes into profile.v3, so a new SnmpProperties must already hold a v3
            // object.
            SetUser(profile.v3, user, auth, authPassword, priv, privPassword);
            SnmpProperties found;

            // Version 3 makes the check use the v3 user. A wrong auth password and a missing
            // privacy level both fail.
            Assert.Equal(works, Scanner(new Hashtable()).checkSnmpSuccessfulConfiguration(3, profile, out found));
            Assert.Equal(works ? profile : null, found);
        }

        [Fact]
        public void ScanSnmpFillsTheSnmpTables()
        {
            NAAssetScanner scanner = Scanner(Properties(Community("2", "dradaria")));

            Assert.True(scanner.ScanSNMP());
            // tCims is private, so reflection reads the tables ScanSNMP collected.
            List<T_CimData> tables = (List<T_CimData>)typeof(NAAssetScanner).GetField("tCims", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scanner);
            // Every listed table name must be among those collected, and extra tables are allowed.
            Assert.Superset(new HashSet<string> { "LogicalDevice", "Processor", "CIMService", "OperatingSystem", "Interface", "snmpdiscoveryresult", "NetworkAdapter", "ComputerSystem" },
                new HashSet<string>(tables.Select(t => t.CimTableName)));
            // Exactly one table may be named Processor, so all processors share it rather than
            // getting a table each.
            Assert.Single(tables, t => t.CimTableName == "Processor");
        }

        [Theory]
        [InlineData("1.3.6.1.2.1.25.2.1.1", "0")]
        [InlineData("1.3.6.1.2.1.25.2.1.2", "6")]
        [InlineData("1.3.6.1.2.1.25.2.1.4", "3")]
        [InlineData("1.3.6.1.2.1.25.2.1.5", "2")]
        [InlineData("1.3.6.1.2.1.25.2.1.7", "5")]
        [InlineData("1.3.6.1.2.1.25.2.1.10", "0")]
        public void MapDriveType(string storageType, string driveType)
        {
            // MapDriveType is private and takes the storage type string. The parameterless
            // constructor is enough for the mapping alone.
            MethodInfo map = typeof(NAAssetScanner).GetMethod("MapDriveType", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(driveType, map.Invoke(new NAAssetScanner(), new object[] { storageType }));
        }

        [Theory]
        [InlineData("1.3.6.1.2.1.25.2.1.4", "3", "disk0")] // one hard disk: the partition is on it
        [InlineData("1.3.6.1.2.1.25.2.1.4", "3,3", "")] // two disks: no telling
        [InlineData("1.3.6.1.2.1.25.2.1.7", "3,5", "disk1")] // the one optical drive
        [InlineData("1.3.6.1.2.1.25.2.1.6", "4", "disk0")] // the one floppy
        [InlineData("1.3.6.1.2.1.25.2.1.2", "3", "")] // RAM is no drive
        public void MapLogicalDrives(string storageType, string mediaTypes, string uniqueId)
        {
            ArrayList disks = new ArrayList();
            // Each media type becomes a disk named disk0, disk1 and so on by position. The
            // expected id names the disk the volume is matched to, or is empty when none fits or
            // more than one could.
            foreach (string media in mediaTypes.Split(','))
                disks.Add(new Dictionary<string, string> { { "Type", media }, { "Description", "disk" + disks.Count } });
            ArrayList volumes = new ArrayList { new Dictionary<string, string> { { "DriveType", storageType } } };

            Assert.Equal(uniqueId, new NAAssetScanner().MapLogicalDrives(storageType, volumes, disks, null));
        }

        [Theory]
        [InlineData("02fc00000001", true, "02:FC:00:00:00:01")]
        [InlineData("", false, "")] // the loopback interface has no address
        [InlineData("02fc0000000g", false, "")]
        public void TryParseMacOfPhysAddress(string physAddress, bool parsed, string mac)
        {
            string result;

            // The twelve hex digits come back uppercased and joined by colons. Empty or non-hex
            // input returns false with an empty string, not null.
            Assert.Equal(parsed, NAAssetScanner.TryParseMAC(physAddress, out result));
            Assert.Equal(mac, result);
        }
    }
}
