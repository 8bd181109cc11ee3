using System;

namespace dradaria.agent.module.asset.helpers
{
    public static class LicenseUtil
    {
        public static string GetLicenseType(string description)
        {
            throw new NotImplementedException("LicenseUtil comes with the Windows PC issue");
        }

        public static bool IsVolumeLicenseKey(string digitalProductId, ref string key)
        {
            throw new NotImplementedException("LicenseUtil comes with the Windows PC issue");
        }
    }
}
