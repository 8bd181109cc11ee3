using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.probe;

namespace dradaria.agent.module.asset.util
{
    public static class GetVolumeInformation
    {
        private const string NETWORK_DRIVE = "4";

        /// <summary>
        /// The volume name ("\\?\Volume{GUID}\") of a drive of this machine, asked of its WMI; "" for a network
        /// drive or a drive without volume.
        /// </summary>
        public static string GetHardDriveName(string deviceId, string driveType, IAgentLog logger)
        {
            if (driveType == NETWORK_DRIVE || string.IsNullOrEmpty(deviceId))
                return string.Empty;
            try
            {
                ArrayList rows = NAWmiProbe.Query(NAWmiProbe.Scope(null, null, null, NAWmiProbe.CIMV2),
                    "SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '" + deviceId + "'");
                return rows.Count > 0 ? ((NAProbeResults<string, string>)rows[0])["DeviceID"] : string.Empty;
            }
            catch (Exception e)
            {
                logger.DebugFormat("GetHardDriveName {0}: {1}", deviceId, e.Message);
                return string.Empty;
            }
        }
    }
}
