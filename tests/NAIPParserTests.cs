/*
 * Tests NAIPParser.Parse. It turns a single address, a last-octet range, a host name, or an
 * address with a netmask into a list of addresses, and it returns false for input it rejects.
 */
using System.Collections;
using System.Linq;
using System.Net;
using dradaria.agent.module.asset;
using Xunit;

namespace Tests
{
    public class NAIPParserTests
    {
        private static string[] Parse(string range, string netmask)
        {
            ArrayList ips;
            Assert.True(new NAIPParser().Parse(range, netmask, out ips));
            return ips.Cast<IPAddress>().Select(ip => ip.ToString()).ToArray();
        }

        [Fact]
        public void SingleAddressAndRange()
        {
            Assert.Equal(new[] { "10.1.2.3" }, Parse("10.1.2.3", null));
            // The end of the range is inclusive, but an address ending in .255 is dropped, so
            // "253-255" yields two addresses.
            Assert.Equal(new[] { "10.1.2.253", "10.1.2.254" }, Parse("10.1.2.253-255", null));
            Assert.Equal(new[] { "255.255.255.253", "255.255.255.254" }, Parse("255.255.255.253-255", null));
        }

        [Fact]
        public void NetmaskCoversTheNetworkLessItsDotZeroAndDot255()
        {
            // A /24 around .77 yields .1 to .254, which is 254 addresses. Narrow masks show that
            // only last octets 0 and 255 are dropped, not the network and broadcast addresses in
            // general. The /30 from .74 gives .72 to .75, and the /30 at the top gives .252 to
            // .254.
            string[] cidr = Parse("192.168.5.77", "24");
            Assert.Equal(254, cidr.Length);
            Assert.Equal("192.168.5.1", cidr.First());
            Assert.Equal("192.168.5.254", cidr.Last());
            Assert.Equal(new[] { "192.168.5.72", "192.168.5.73", "192.168.5.74", "192.168.5.75" }, Parse("192.168.5.74", "255.255.255.252"));
            Assert.Equal(new[] { "192.168.5.74" }, Parse("192.168.5.74", "32"));
            Assert.Equal(new[] { "192.168.5.74", "192.168.5.75" }, Parse("192.168.5.75", "31"));
            Assert.Equal(new[] { "255.255.255.252", "255.255.255.253", "255.255.255.254" }, Parse("255.255.255.254", "30"));
        }

        [Fact]
        public void HostNameIsResolved()
        {
            Assert.Equal(new[] { "127.0.0.1" }, Parse("localhost", null));
        }

        [Theory]
        [InlineData("10.0.0.300-2", null)]
        [InlineData("10.0.0.9-3", null)]
        [InlineData("10.0.0.250-300", null)]
        [InlineData("10.0.0.1-5", "24")]
        [InlineData("10.0.0.1", "not-a-mask")]
        public void ErrorCases(string range, string netmask)
        {
            ArrayList ips;
            Assert.False(new NAIPParser().Parse(range, netmask, out ips));
        }
    }
}
