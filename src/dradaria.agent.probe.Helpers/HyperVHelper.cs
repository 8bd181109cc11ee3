using System;

namespace dradaria.agent.probe.Helpers
{
    public static class HyperVHelper
    {
        public static string ConvertEnabledStateCodeToDescription(string enabledState)
        {
            throw new NotImplementedException("HyperVHelper comes with the Windows PC issue");
        }
    }
}
