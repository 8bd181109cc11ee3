using System;
using System.IO;
using System.Net;

namespace dradaria.agent.framework.util
{
    public static class NAWinHelper
    {
        private const string ARP_TABLE = "/proc/net/arp";
        private const int ATF_COM = 0x2;

        /// <summary>
        /// The MAC ("AA:BB:CC:DD:EE:FF") of an address from the system's ARP table; false when the table holds
        /// no complete entry for it (as for a loopback address or a device beyond a router).
        /// </summary>
        public static bool GetRealMAC(IPAddress ip, ref string mac)
        {
            // IP address, HW type, Flags, HW address, Mask, Device; a header line first
            string[] lines = File.ReadAllLines(ARP_TABLE);
            for (int i = 1; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length < 4 || columns[0] != ip.ToString())
                    continue;
                if ((Convert.ToInt32(columns[2], 16) & ATF_COM) == 0)
                    return false;
                mac = columns[3].ToUpper();
                return true;
            }
            return false;
        }
    }
}
