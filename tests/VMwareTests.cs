using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using dradaria.agent.framework.util;
using dradaria.agent.module.asset;
using dradaria.agent.probe;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ESX host stand-in on 127.0.0.5 (stubs/Esx, user root, password vmware1).
    /// </summary>
    public class VMwareTests
    {
        private const string Esx = "127.0.0.5";

        private static List<KeyValuePair<string, string>> Credentials(params string[] userPasswords)
        {
            // Each entry is user:password. The piece before the first colon is the user and the
            // next piece the password.
            return userPasswords.Select(c => new KeyValuePair<string, string>(c.Split(':')[0], c.Split(':')[1])).ToList();
        }

        [Fact]
        public void EsxHostIsDiscoveredWithItsOwnTables()
        {
            var job = new Job(Esx);
            job.Properties[Keys.VMware_ENABLED] = "true";
            job.Properties[Keys.VMware_CREDENTIALS] = Credentials("root:vmware1");

            // Exactly one asset is expected across all responses.
            var asset = Assert.Single(job.Run().SelectMany(r => r.Assets));

            Assert.Equal("esx01", asset.HostName);
            Assert.Single(asset.CimData, c => c.CimTableName == "ComputerSystem");
            // Each ComputerSystem field holds one value, read with Single in the order the names
            // are listed.
            Assert.Equal(new[] { "esx01", "lab.example", "Dell Inc.", "PowerEdge R740", "B5RKM32", "4c4c4544-0042-3510-8052-b4c04f4b4d32", "274877906944" },
                new[] { "NetbiosName", "Domain", "Manufacturer", "Model", "SerialNumber", "UUID", "TotalPhysicalMemory" }
                    .Select(f => Job.Values(asset, "ComputerSystem", f).Single()));
            Assert.Contains("VMware ESXi 7.0.3 build-21930508", Job.Values(asset, "OperatingSystem", "ReportedOS"));
            Assert.Contains("7.0.3", Job.Values(asset, "OperatingSystem", "Version"));
            // Two Processor rows are expected, both with the same clock speed and core count.
            Assert.Equal(new[] { "2095", "2095" }, Job.Values(asset, "Processor", "MaxClockSpeed"));
            Assert.Equal(new[] { "20", "20" }, Job.Values(asset, "Processor", "NumberCpuCores"));
        }

        [Theory]
        [InlineData("true", "root:wrong")]
        [InlineData("false", "root:vmware1")]
        public void WithoutLoginOrWhenDisabledTheHostKeepsTheScannersTables(string enabled, string credential)
        {
            // The cases are enabled with a wrong password, and disabled with the right one.
            var job = new Job(Esx);
            job.Properties[Keys.VMware_ENABLED] = enabled;
            job.Properties[Keys.VMware_CREDENTIALS] = Credentials(credential);

            var asset = Assert.Single(job.Run().SelectMany(r => r.Assets));

            // Neither case may give the host the ESX identity: no esx01 name, no ESX OS string and
            // no Processor table.
            Assert.NotEqual("esx01", asset.HostName);
            Assert.DoesNotContain("esx01", Job.Values(asset, "ComputerSystem", "NetbiosName"));
            Assert.DoesNotContain("VMware ESXi 7.0.3 build-21930508", Job.Values(asset, "OperatingSystem", "ReportedOS"));
            Assert.DoesNotContain(asset.CimData, c => c.CimTableName == "Processor");
        }

        [Theory]
        [InlineData(new[] { "root:wrong" }, null, true, false)]
        [InlineData(new string[0], null, true, false)]
        [InlineData(new[] { "root:wrong", "root:vmware1" }, null, true, true)]
        [InlineData(new[] { "root:vmware1" }, new[] { 444, 443 }, true, true)]
        [InlineData(new[] { "root:vmware1" }, new[] { 444 }, false, false)]
        public void ProbeTriesEachPortWithEachCredential(string[] credentials, int[] ports, bool isVmware, bool described)
        {
            // Null ports leave WebServicesPorts null, and the probe still reaches the host that
            // way. Listing only 444 makes both checks fail.
            var creds = new VMwareCredentals { CredentialList = Credentials(credentials).ToArray(), WebServicesPorts = ports?.ToList() };

            // IsVmware needs no login: it holds with a wrong or empty credential list as long as a
            // working port is tried.
            Assert.Equal(isVmware, new NAVMwareProbe(Esx, creds).IsVmware());
            // A second probe is used, so GetAssetDiscoData starts from a probe that IsVmware has
            // not touched.
            var probe = new NAVMwareProbe(Esx, creds);
            // The probe returns data only when some port and credential pair logs in. With 444
            // then 443 it still succeeds.
            var holder = probe.GetAssetDiscoData();
            Assert.Equal(described, holder != null);
            if (described)
            {
                Assert.False(probe.IsVCenter);
                Assert.True(holder.HasTable("ComputerSystem") && holder.HasTable("OperatingSystem"));
            }
        }

        private static NAAssetScanner Scanner(string[] properties)
        {
            var prop = new Hashtable();
            // The strings alternate key then value.
            for (int i = 0; i < properties.Length; i += 2)
                prop[properties[i]] = properties[i + 1];
            return new NAAssetScanner(IPAddress.Parse(Esx), null, null, prop, "Immediate", false);
        }

        private static object Private(NAAssetScanner scanner, string method)
        {
            // null is passed as the argument list, so only parameterless instance methods can be
            // called this way.
            return typeof(NAAssetScanner).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scanner, null);
        }

        /// <summary>
        /// What the scanner hands the probe: IsVMwareEnabled, which calls ConfigureVMwareSessionParams when enabled.
        /// </summary>
        private static VMwareCredentals SessionParams(params string[] properties)
        {
            return (VMwareCredentals)Private(Scanner(properties), "IsVMwareEnabled");
        }

        [Theory]
        [InlineData(new string[0], null)]
        [InlineData(new[] { Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "443,8443" }, "443,8443")]
        [InlineData(new[] { Keys.VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG, "true", Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "443", Keys.VMware_WEB_CUSTOM_DISCO_PORTS, "9443" }, "443")]
        [InlineData(new[] { Keys.VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG, "false", Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "443", Keys.VMware_WEB_CUSTOM_DISCO_PORTS, "9443,10443" }, "9443,10443")]
        [InlineData(new[] { Keys.VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG, "false", Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "443" }, null)]
        [InlineData(new[] { Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "" }, null)]
        [InlineData(new[] { Keys.VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS, "5989", Keys.VMware_WEB_CUSTOM_DISCO_PORTS, "9443" }, null)]
        public void WebServicesPortsFollowTheCustomDefaultFlag(string[] properties, string expected)
        {
            // With no flag the default list is used. Flag true keeps the default and ignores
            // custom, flag false takes the custom list or null when there is none. An empty
            // default gives null, and CIM keys never set web ports.
            var creds = SessionParams(properties);

            Assert.Equal(expected, creds.WebServicesPorts == null ? null : string.Join(",", creds.WebServicesPorts));
        }

        [Theory]
        [InlineData(new string[0], null)]
        [InlineData(new[] { Keys.VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS, "5989,5988" }, "5989,5988")]
        [InlineData(new[] { Keys.VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG, "True", Keys.VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS, "5989", Keys.VMware_CIM_CUSTOM_DISCO_PORTS, "15989" }, "5989")]
        [InlineData(new[] { Keys.VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG, "False", Keys.VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS, "5989", Keys.VMware_CIM_CUSTOM_DISCO_PORTS, "15989" }, "15989")]
        public void CimPortsFollowTheCustomDefaultFlag(string[] properties, string expected)
        {
            // CIM ports follow the same rule as web ports, and the flag is read as True or False
            // here in capitalized form.
            var creds = SessionParams(properties);

            Assert.Equal(expected, creds.CimPorts == null ? null : string.Join(",", creds.CimPorts));
        }

        [Theory]
        [InlineData(new string[0], true)]
        [InlineData(new[] { Keys.VMware_ENABLED, "true" }, true)]
        [InlineData(new[] { Keys.VMware_ENABLED, "False" }, false)]
        public void EnabledFlagDecidesWhetherThereAreSessionParams(string[] properties, bool enabled)
        {
            // A missing flag counts as enabled. Session parameters are null only when the flag
            // says false.
            Assert.Equal(enabled, SessionParams(properties) != null);
        }

        [Theory]
        [InlineData(new[] { Keys.VMware_ENABLED, "true" }, "Succeeded")]
        [InlineData(new[] { Keys.VMware_ENABLED, "true", Keys.VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS, "444" }, "Failed")]
        [InlineData(new[] { Keys.VMware_ENABLED, "false" }, "Untried")]
        public void TryVMWareFindsTheHostWhenEnabled(string[] properties, string status)
        {
            var scanner = Scanner(properties);

            // tryVMWare returns nothing useful here; its outcome is read from the private m_VMWare
            // field.
            Private(scanner, "tryVMWare");

            var field = typeof(NAAssetScanner).GetField("m_VMWare", BindingFlags.Instance | BindingFlags.NonPublic);
            // Enum.Parse turns the expected name into the field's enum type, so the names must
            // match its members. Succeeded is expected on the default port, Failed with only 444,
            // and Untried when disabled.
            Assert.Equal(System.Enum.Parse(field.FieldType, status), field.GetValue(scanner));
        }
    }
}
