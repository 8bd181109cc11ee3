using System;
using System.Collections.Generic;
using System.Net;

namespace dradaria.agent.probe
{
    public class NANetBIOSProbe
    {
        public enum NBT_ATTRIBUTES { MAC, Name, Domain }

        public bool AssetScan(IPAddress ip, ref Dictionary<NBT_ATTRIBUTES, string> results)
        {
            throw new NotImplementedException("NANetBIOSProbe comes with the NetBIOS issue");
        }

        public bool PrecheckScan(IPAddress ip, out string errorMessage)
        {
            throw new NotImplementedException("NANetBIOSProbe comes with the NetBIOS issue");
        }
    }
}
