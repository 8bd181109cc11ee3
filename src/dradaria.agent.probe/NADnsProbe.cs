using System.Net;

namespace dradaria.agent.probe
{
    public static class NADnsProbe
    {
        /// <summary>
        /// True for an address of this machine itself (its interfaces' addresses and 127.0.0.1).
        /// </summary>
        public static bool IsLocal(IPAddress ip)
        {
            if (ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback))
                return true;
            foreach (IPAddress local in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (local.Equals(ip))
                    return true;
            }
            return false;
        }
    }
}
