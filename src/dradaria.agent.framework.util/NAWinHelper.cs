using System;
using System.Net;

namespace dradaria.agent.framework.util
{
    public static class NAWinHelper
    {
        public static bool GetRealMAC(IPAddress ip, ref string mac)
        {
            throw new NotImplementedException("NAWinHelper.GetRealMAC comes with the NetBIOS issue");
        }
    }
}
