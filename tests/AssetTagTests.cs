using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.module.asset;
using dradaria.agent.ncentralassettag;
using dradaria.agent.probe;
using log4net;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class AssetTagTests
    {
        /// <summary>
        /// Two distinct tags, each 52 characters long, the length every check here accepts. The
        /// tests use them to see which source wins.
        /// </summary>
        private const string TagA = "0c0c2b1e-5d5e-4b8a-9a47-7d1f4a0b6c11-20240101-120000";
        private const string TagB = "7f3e9a20-1c44-4e0b-8f6d-2b5a9c3d7e22-20240202-130000";
        private const string RegistryKeyName = @"SOFTWARE\NcentralAsset";
        /// <summary>
        /// The agent's tag file in the test's base directory. The probe job is also expected to
        /// leave a copy of it in the temp directory.
        /// </summary>
        private static readonly string TagFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NcentralAsset.xml");
        private static readonly IAgentLog Log = new AgentLog(LogManager.GetLogger(typeof(AssetTagTests)));

        [Fact]
        public void ProbeTagJobSubmitsThisMachineWithTheSameTagTwice()
        {
            var tags = new List<string>();
            for (int run = 0; run < 2; run++)
            {
                // The outer Single requires exactly one new response file in the outbox, and the
                // inner Single requires exactly one asset in it.
                var asset = Assert.Single(Assert.Single(new Job(null, "Probe Tag Discovery").Run()).Assets);
                Assert.Equal(Environment.MachineName, asset.HostName);
                Assert.Contains(asset.CimData, c => c.CimTableName == "OperatingSystem");
                tags.Add(Assert.Single(asset.KeyValuePairs, p => p.Key == "NcentralTag").Value);
            }
            Assert.Equal(52, tags[0].Length);
            Assert.Equal(tags[0], tags[1]);
            string fileTag = ReadXmlTag(TagFile, "/NcentralAsset", "NcentralAssetTag");
            Assert.Equal(52, fileTag.Length);
            // The test compares the file's tag only with the temp copy, not with the submitted
            // tag.
            Assert.Equal(fileTag, ReadXmlTag(Path.Combine(Path.GetTempPath(), "NcentralAsset.xml"), "/NcentralAsset", "NcentralAssetTag"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PcScanReportsItsOwnTagOrTagsThePc(bool pcHasTag)
        {
            // Passing no values and taking the "wmi" entry gives the tag the PC holds now. It must
            // already be 52 characters long.
            string own = PcTag(new Dictionary<string, string>());
            Assert.Equal(52, own.Length);
            // Blanking the PC's WMI and registry tags leaves it with no valid tag, so the scan
            // must make and write a new one.
            if (!pcHasTag)
                PcTag(new Dictionary<string, string> { { "wmi", "" }, { "registry", "" } });
            try
            {
                var job = new Job("127.0.0.2");
                job.Properties["NcentralAssetTaggingEnabled"] = "true";
                var asset = Assert.Single(job.Run().SelectMany(r => r.Assets));

                string reported = Assert.Single(asset.KeyValuePairs, p => p.Key == "NcentralTag").Value;
                Assert.Equal(52, reported.Length);
                // The reported tag equals the old one only when the PC kept its own; otherwise it
                // is new.
                Assert.Equal(pcHasTag, reported == own);
                // The PC now holds the reported tag in WMI, so the scan wrote it back, both when
                // it kept the old tag and when it made a new one.
                Assert.Equal(reported, PcTag(new Dictionary<string, string>()));
            }
            finally
            {
                PcTag(new Dictionary<string, string> { { "wmi", own }, { "registry", own } });
            }
        }

        /// <summary>
        /// Writes the given tags on the Windows PC stand-in and returns its WMI tag.
        /// </summary>
        private static string PcTag(Dictionary<string, string> values)
        {
            using (var remote = new NcentralAssetTagRemote(Log, CredentialsConfig.Instance.AgentUserName, CredentialsConfig.Instance.AgentPassword, "127.0.0.2"))
                return remote.CreateNcentralAssetTagRemote(values, true)["wmi"];
        }

        [Theory]
        [InlineData(TagA, TagB, TagA)]   // the registry before the file
        [InlineData("", TagB, TagB)]     // the file when the registry has none
        [InlineData("too short", "", null)] // none kept: a new tag
        public void ProbeTagIsTakenInOrderAndWrittenWhereMissing(string registry, string file, string expected)
        {
            using (new SavedTag())
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyName))
                    key.SetValue("NcentralAssetTag", registry);
                // An empty file argument means no tag file at all, not an empty one.
                if (file == "")
                    File.Delete(TagFile);
                else
                    File.WriteAllText(TagFile, "<NcentralAsset><NcentralAssetTag>" + file + "</NcentralAssetTag></NcentralAsset>");

                using (var tag = new NcentralAssetTag(Log, string.Empty))
                {
                    var values = tag.CheckValues();
                    var registered = tag.CreateNcentralAssetTag(values);

                    // CheckValues puts the chosen tag under "registry".
                    string chosen = values["registry"];
                    Assert.Equal(52, chosen.Length);
                    if (expected != null)
                        Assert.Equal(expected, chosen);
                    // A local tag never touches WMI, so "wmi" stays empty.
                    Assert.Equal("", registered["wmi"]);
                    Assert.Equal(registry.Length == 52 ? registry : chosen, registered["registry"]);
                    Assert.Equal(file.Length == 52 ? file : chosen, registered["file"]);
                }
            }
        }

        [Theory]
        [InlineData(TagA, TagA, "", false, false, TagA)]   // WMI and registry agree: nothing to write
        [InlineData(TagA, TagB, TagB, false, true, TagA)]  // WMI before registry and file
        [InlineData("", TagB, TagA, true, false, TagB)]    // registry before file
        [InlineData("short", "", TagA, true, true, TagA)]  // the file when WMI and registry have none
        [InlineData("", "", "", true, true, null)]         // none: a new tag everywhere
        public void CheckTagRequiredTakesWmiBeforeRegistryBeforeFile(string wmi, string reg, string file, bool writeWmi, bool writeReg, string uuid)
        {
            // Slots 1, 3 and 5 stand for the out parameters; MethodInfo.Invoke copies their values
            // back into this array.
            object[] args = { wmi, null, reg, null, file, null };
            Private("CheckTagRequired").Invoke(new NAAssetScanner(), args);

            Assert.Equal(writeWmi, args[1]);
            Assert.Equal(writeReg, args[3]);
            Assert.Equal(52, ((string)args[5]).Length);
            if (uuid != null)
                Assert.Equal(uuid, args[5]);
        }

        [Theory]
        [InlineData("1", TagA, true)]
        [InlineData("2", TagA, false)]
        [InlineData("1", "0c0c2b1e-5d5e-4b8a-9a47-7d1f4a0b6c11", false)]
        public void WmiTagCountsOnlyWithId1And52Characters(string id, string uuid, bool accepted)
        {
            var scanner = new NAAssetScanner();
            var row = new NAProbeResults<string, string> { { "Id", id }, { "UUID", uuid } };
            var regRow = new NAProbeResults<string, string> { { "NcentralAssetTag", uuid } };
            var results = new Dictionary<NAWmiProbe.WMI_QUERIES, ArrayList>
            {
                { NAWmiProbe.WMI_QUERIES.WQL_NcentralAssetTag, new ArrayList { row } },
                { NAWmiProbe.WMI_QUERIES.REG_NcentralAssetTag, new ArrayList { regRow } }
            };
            // Setting the private wmiResults field makes both checks read these rows instead of
            // running a probe.
            typeof(NAAssetScanner).GetField("wmiResults", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scanner, results);
            object[] args = { null };

            Assert.Equal(accepted, Private("CheckNcentralTagWMI").Invoke(scanner, args));
            Assert.Equal(accepted ? TagA : "", args[0]);
            // The registry check is true exactly when the registry value has 52 characters; its
            // out value is not checked.
            Assert.Equal(uuid.Length == 52, Private("CheckNcentralTagReg").Invoke(scanner, new object[] { null }));
        }

        [Theory]
        [InlineData("<NcentralAsset><NcentralAssetTag>" + TagA + "</NcentralAssetTag></NcentralAsset>", "/NcentralAsset", "NcentralAssetTag", TagA)]
        [InlineData("<ApplianceConfig><Other>x</Other></ApplianceConfig>", "/ApplianceConfig", "ApplianceID", "")]
        [InlineData(null, "/NcentralAsset", "NcentralAssetTag", "")]
        public void ReadXmlTagReadsTheTagAndApplianceFiles(string content, string nodes, string node, string expected)
        {
            string path = Path.Combine(Path.GetTempPath(), "AssetTagTests.xml");
            // The earlier deletion stops a file left over from a previous run from changing the
            // result; File.Delete does not throw when the file is absent.
            File.Delete(path);
            if (content != null)
                File.WriteAllText(path, content);

            Assert.Equal(expected, ReadXmlTag(path, nodes, node));
            File.Delete(path);
        }

        private static string ReadXmlTag(string path, string nodes, string node)
        {
            string value;
            new NAAssetScanner().ReadXMLTag(path, nodes, node, out value);
            return value;
        }

        private static MethodInfo Private(string name)
        {
            return typeof(NAAssetScanner).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Keeps this machine's registry tag and the agent's tag file as they were before a test.
        /// </summary>
        private sealed class SavedTag : IDisposable
        {
            /// <summary>
            /// Null when the key or the value was absent, so that Dispose deletes the value instead
            /// of setting it.
            /// </summary>
            private readonly object m_registry;
            private readonly string m_file;

            public SavedTag()
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyName))
                    m_registry = key == null ? null : key.GetValue("NcentralAssetTag");
                m_file = File.Exists(TagFile) ? File.ReadAllText(TagFile) : null;
            }

            public void Dispose()
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyName))
                {
                    if (m_registry == null)
                        key.DeleteValue("NcentralAssetTag", false);
                    else
                        key.SetValue("NcentralAssetTag", m_registry);
                }
                if (m_file == null)
                    File.Delete(TagFile);
                else
                    File.WriteAllText(TagFile, m_file);
            }
        }
    }
}
