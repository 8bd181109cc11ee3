using System;
using dradaria.agent.framework;

namespace dradaria.agent.module.asset.util
{
    public static class GetVolumeInformation
    {
        public static string GetHardDriveName(string deviceId, string driveType, IAgentLog logger)
        {
            throw new NotImplementedException("GetVolumeInformation comes with the Windows PC issue");
        }
    }
}
