using System;
using System.Net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.asset.discovery
{
    public static class NASafeInvoke
    {
        /// <summary>
        /// The MAC of an address from the system's ARP table, catching what the lookup throws:
        /// false then, with the error's code in exceptionCode.
        /// </summary>
        public static bool GetRealMacNEW(string ip, ref string mac, ref uint exceptionCode, IAgentLog logger)
        {
            try
            {
                return NAWinHelper.GetRealMAC(IPAddress.Parse(ip), ref mac);
            }
            catch (Exception ex)
            {
                exceptionCode = (uint)ex.HResult;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("GetRealMacNEW: {0} for {1}", ex.Message, ip);
                }
                return false;
            }
        }
    }
}
