using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Finds a device by an ICMP echo.
    /// </summary>
    public class NAPingProbe
    {
        public enum PING_QUERIES { NetConfig }
        public enum PING_ATTRIBUTES { IPAddress, MACAddress }

        private const int TIMEOUT_MS = 1000;

        public bool AssetScan(IPAddress ip, ref Dictionary<PING_QUERIES, List<Dictionary<PING_ATTRIBUTES, string>>> results)
        {
            using (Ping ping = new Ping())
            {
                PingReply reply = ping.Send(ip, TIMEOUT_MS);
                if (reply.Status != IPStatus.Success)
                    return false;
                Dictionary<PING_ATTRIBUTES, string> row = new Dictionary<PING_ATTRIBUTES, string>();
                row[PING_ATTRIBUTES.IPAddress] = ip.ToString();
                if (results == null)
                    results = new Dictionary<PING_QUERIES, List<Dictionary<PING_ATTRIBUTES, string>>>();
                results[PING_QUERIES.NetConfig] = new List<Dictionary<PING_ATTRIBUTES, string>> { row };
                return true;
            }
        }
    }
}
