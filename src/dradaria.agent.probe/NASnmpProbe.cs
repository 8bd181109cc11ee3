using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using dradaria.agent.framework.AssetDiscovery;

namespace dradaria.agent.probe
{
    public class NASnmpProbe
    {
        public enum SNMPQueries { CPU, CUCM, DELLRAIDCONTROLLERBATTERY, INT, INT64, LD, MAD, MIB, Network, RAID, RAM, SNMPOperatingSystem, SNMPSUCCESS, SW, phyEntity }

        public const string RamUnit = "RamUnit";
        public const string RamUnitCount = "RamUnitCount";

        public class NAMIBSetting
        {
            public NAMIBSetting(string mibOid, string index)
            {
                MibOid = mibOid;
                Index = index;
            }

            public string MibOid { get; private set; }
            public string Index { get; private set; }
        }

        public NASnmpProbe(IPAddress ip, SnmpProperties config, ArrayList mibOids)
        {
        }

        public bool InitialTest()
        {
            throw new NotImplementedException("NASnmpProbe comes with the SNMP issue");
        }

        public bool PrecheckInitialTest(out string errorMessage)
        {
            throw new NotImplementedException("NASnmpProbe comes with the SNMP issue");
        }

        public void ScanAsset(ref Dictionary<SNMPQueries, ArrayList> results)
        {
            throw new NotImplementedException("NASnmpProbe comes with the SNMP issue");
        }

        public void ScanIMR(ref Dictionary<SNMPQueries, ArrayList> results)
        {
            throw new NotImplementedException("NASnmpProbe comes with the SNMP issue");
        }
    }
}
