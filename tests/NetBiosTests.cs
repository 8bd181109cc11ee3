using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.probe;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    public class NetBiosTests
    {
        // the Windows PC stand-in on 127.0.0.2 (its Win32_ComputerSystem Name and Domain, its adapter's MACAddress)
        private const string PC = "127.0.0.2";
        private const string PC_NAME = "DESKTOP-7QK2M4N";
        private const string PC_WORKGROUP = "WORKGROUP";
        private const string PC_MAC = "b0:7b:25:1e:4c:9a";
        // an address where only the test answers node-status requests
        private const string DEVICE = "127.0.0.9";

        [Fact]
        public void WrongWmiPasswordFindsThePcThroughNetBios()
        {
            Job.WithSetting("AgentPassword", "wrong", () =>
            {
                var asset = Assert.Single(new Job(PC).Run().SelectMany(r => r.Assets));

                Assert.Equal(PC_NAME, asset.HostName);
                Assert.Equal(new[] { PC_WORKGROUP }, Job.Values(asset, "ComputerSystem", "Domain"));
                Assert.Equal(new[] { PC_MAC }, Job.Values(asset, "NetworkAdapter", "MACAddress"));
                Assert.Equal(new[] { "False" }, Job.Values(asset, "cimdiscoveryhealth", "wmi"));
                // KeyValuePairs may be null when nothing was added, hence the empty fallback.
                Assert.DoesNotContain(asset.KeyValuePairs ?? new T_KeyValuePair[0], p => p.Key == "NcentralTag");
                Assert.Equal(new[] { "True" }, Job.Values(asset, "cimdiscoveryhealth", "netbios"));
                Assert.Equal(new[] { "NetBios port 137 accessible; " }, Job.Values(asset, "cimdiscoveryhealth", "netbiosresult"));
                // the OS from the Active Directory stand-in, where the PC's computer object has it
                Assert.Equal(new[] { "Microsoft Windows 10 Pro" }, Job.Values(asset, "OperatingSystem", "ReportedOS"));
            });
        }

        /// <summary>
        /// The unique &lt;00&gt; name becomes Name, even when another unique name such as
        /// DC01&lt;03&gt; comes first. Without a unique &lt;00&gt;, the &lt;20&gt; name is used, as
        /// with FILER. The group &lt;00&gt; name becomes Domain. Entries &lt;1E&gt;, &lt;1C&gt; and
        /// &lt;01&gt; are ignored. When there is no unique or no group name, the matching key is
        /// absent.
        /// </summary>
        [Theory]
        [InlineData("WINPC01<00>,WINPC01<20>,WORKGROUP<00>+,WORKGROUP<1E>+,__MSBROWSE__<01>+", "00:1A:2B:3C:4D:5E", "WINPC01", "WORKGROUP")]
        [InlineData("EXAMPLE<00>+,DC01<03>,DC01<00>,DC01<20>,EXAMPLE<1C>+", "0A:0B:0C:0D:0E:0F", "DC01", "EXAMPLE")]
        [InlineData("FILER<20>,HOME<00>+", "00:00:00:00:00:00", "FILER", "HOME")]
        [InlineData("PRINTER1<00>", "00:11:22:33:44:55", "PRINTER1", null)]
        [InlineData("WORKGROUP<00>+", "00:11:22:33:44:55", null, "WORKGROUP")]
        public void NodeStatusAnswerGivesNameGroupAndMac(string names, string mac, string name, string domain)
        {
            Dictionary<NANetBIOSProbe.NBT_ATTRIBUTES, string> results = null;
            using (new NodeStatusResponder(names, mac))
                Assert.True(new NANetBIOSProbe().AssetScan(IPAddress.Parse(DEVICE), ref results));

            Assert.Equal(mac, results[NANetBIOSProbe.NBT_ATTRIBUTES.MAC]);
            Assert.Equal(name, results.TryGetValue(NANetBIOSProbe.NBT_ATTRIBUTES.Name, out string n) ? n : null);
            Assert.Equal(domain, results.TryGetValue(NANetBIOSProbe.NBT_ATTRIBUTES.Domain, out string d) ? d : null);
        }

        [Fact]
        public void NothingOnUdp137IsNoNetBiosDevice()
        {
            Dictionary<NANetBIOSProbe.NBT_ATTRIBUTES, string> results = null;
            NANetBIOSProbe probe = new NANetBIOSProbe();

            // With nothing bound on UDP 137, AssetScan returns false and leaves results null.
            // PrecheckScan reports the port as not accessible, with the same trailing "; " as the
            // success text.
            Assert.False(probe.AssetScan(IPAddress.Parse(DEVICE), ref results));
            Assert.Null(results);
            Assert.False(probe.PrecheckScan(IPAddress.Parse(DEVICE), out string message));
            Assert.Equal("NetBios port 137 not accessible; ", message);
        }

        [Theory]
        [InlineData("DESKTOP-7QK2M4N", "Microsoft Windows 10 Pro", "10.0 (19045)", "Service Pack 1")]
        [InlineData("NASBOX01", "Samba 4.17", "4.17.12", "")]
        public void NetBiosNameFindsTheOsInActiveDirectory(string name, string os, string version, string servicePack)
        {
            List<DTOResponse> responses;
            // The OS, version and service pack are looked up in the directory by the NetBIOS name
            // alone. NASBOX01 has no service pack, so its CSDVersion is empty.
            using (new NodeStatusResponder(name + "<00>,WORKGROUP<00>+", "02:00:00:00:00:09"))
                responses = new Job(DEVICE).Run();

            var asset = Assert.Single(responses.SelectMany(r => r.Assets));
            Assert.Equal(name, asset.HostName);
            Assert.Equal(new[] { "WORKGROUP" }, Job.Values(asset, "ComputerSystem", "Domain"));
            Assert.Equal(new[] { "02:00:00:00:00:09" }, Job.Values(asset, "NetworkAdapter", "MACAddress"));
            Assert.Equal(new[] { os }, Job.Values(asset, "OperatingSystem", "ReportedOS"));
            Assert.Equal(new[] { version }, Job.Values(asset, "OperatingSystem", "Version"));
            Assert.Equal(new[] { servicePack }, Job.Values(asset, "OperatingSystem", "CSDVersion"));
        }

        [Fact]
        public void DirectoryAnswersAreKeptFor23HoursFromTheirScan()
        {
            FieldInfo lastUpdated = typeof(NAAssetScanner).GetField("lastUpdated", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo getADSIResult = typeof(NAAssetScanner).GetMethod("GetADSIResult", BindingFlags.Static | BindingFlags.NonPublic);
            // GetADSIResult returns a static Hashtable keyed by lower-case computer names. The
            // test adds "gone" to the returned table itself, so it relies on receiving the cached
            // table and not a copy.
            Hashtable cache = (Hashtable)getADSIResult.Invoke(null, null);
            Assert.True(cache.ContainsKey(PC_NAME.ToLower()));
            cache["gone"] = cache[PC_NAME.ToLower()];

            // Going 22 hours back is under the limit, so the cached table, with "gone" in it, is
            // kept. Two more hours make 24, so the table is fetched again and "gone" disappears.
            lastUpdated.SetValue(null, DateTime.Now.AddHours(-22));
            Assert.True(((Hashtable)getADSIResult.Invoke(null, null)).ContainsKey("gone"));
            lastUpdated.SetValue(null, ((DateTime)lastUpdated.GetValue(null)).AddHours(-2));
            Assert.False(((Hashtable)getADSIResult.Invoke(null, null)).ContainsKey("gone"));
        }

        [Fact]
        public void LocalhostIsNoNetBiosName()
        {
            List<DTOResponse> responses;
            using (new NodeStatusResponder("LOCALHOST<00>,WORKGROUP<00>+", "02:00:00:00:00:09"))
                responses = new Job(DEVICE).Run();

            var asset = Assert.Single(responses.SelectMany(r => r.Assets));
            // LOCALHOST is not taken as the host name, and its workgroup is then not reported as
            // the domain either.
            Assert.NotEqual("LOCALHOST", asset.HostName);
            Assert.DoesNotContain("WORKGROUP", Job.Values(asset, "ComputerSystem", "Domain"));
        }

        /// <summary>
        /// Answers node-status requests on UDP 137 of DEVICE with the given names ("NAME<suffix in hex>", "+" after
        /// a group name) and MAC, built by hand after RFC 1002 4.2.18.
        /// </summary>
        private sealed class NodeStatusResponder : IDisposable
        {
            /// <summary>
            /// Bound when the object is created; a second responder alive at the same time would
            /// fail with a SocketException.
            /// </summary>
            private readonly UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Parse(DEVICE), 137));

            public NodeStatusResponder(string names, string mac)
            {
                List<byte> data = new List<byte>();
                string[] entries = names.Split(',');
                data.Add((byte)entries.Length);
                foreach (string entry in entries)
                {
                    int suffix = entry.IndexOf('<');
                    // Names are padded to 15 characters but neither cut nor upper-cased, so every
                    // name must be at most 15 ASCII characters.
                    data.AddRange(Encoding.ASCII.GetBytes(entry.Substring(0, suffix).PadRight(15)));
                    data.Add(Convert.ToByte(entry.Substring(suffix + 1, 2), 16));
                    data.Add(entry.EndsWith("+") ? (byte)0x84 : (byte)0x04);
                    data.Add(0);
                }
                data.AddRange(mac.Split(':').Select(h => Convert.ToByte(h, 16)));
                data.AddRange(new byte[40]);
                new Thread(() => Answer(data.ToArray())) { IsBackground = true }.Start();
            }

            private void Answer(byte[] nodeStatus)
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] request = server.Receive(ref from);
                        // Every datagram is answered, whatever its question. The id is copied, the
                        // flags are set to response and authoritative, and the answer count is
                        // one.
                        List<byte> answer = new List<byte> { request[0], request[1], 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
                        // Echoes the question name: a length byte, 32 encoded bytes and the
                        // terminating zero.
                        answer.AddRange(request.Skip(12).Take(34));
                        // Only the low byte of RDLENGTH is set, so the data must stay under 256
                        // bytes. That is 1 + 18 per name + 46, which allows at most 11 names.
                        answer.AddRange(new byte[] { 0, 0x21, 0, 1, 0, 0, 0, 0, 0, (byte)nodeStatus.Length });
                        answer.AddRange(nodeStatus);
                        server.Send(answer.ToArray(), answer.Count, from);
                    }
                }
                catch (Exception)
                {
                    // closed
                }
            }

            public void Dispose()
            {
                // Closing the socket makes the blocked Receive throw, which ends the answering
                // thread.
                server.Close();
            }
        }
    }
}
