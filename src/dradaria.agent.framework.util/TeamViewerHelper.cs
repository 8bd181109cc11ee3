using System;

namespace dradaria.agent.framework.util
{
    public static class TeamViewerHelper
    {
        public static bool GetTeamviewerVersionID(string logFile, ref string id)
        {
            throw new NotImplementedException("TeamViewerHelper comes with the Windows PC issue");
        }
    }
}
