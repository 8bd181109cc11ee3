using System.IO;
using System.Text.RegularExpressions;

namespace dradaria.agent.framework.util
{
    public static class TeamViewerHelper
    {
        // The TeamViewer ID as its log writes it ("ID: 123 456 789", "ClientID = 123456789").
        private static readonly Regex ID = new Regex(@"\b(?:Client)?ID\s*[:=]\s*(\d[\d ]{4,}\d)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The last TeamViewer ID a TeamViewer log file names; false when the file is missing or names none.
        /// </summary>
        public static bool GetTeamviewerVersionID(string logFile, ref string id)
        {
            // A missing file returns false and leaves id unchanged.
            if (!File.Exists(logFile))
                return false;
            string found = null;
            // Each match overwrites the last one, so the last ID in the file wins. Spaces are
            // stripped, so "123 456 789" gives "123456789".
            foreach (string line in File.ReadAllLines(logFile))
            {
                Match match = ID.Match(line);
                if (match.Success)
                    found = match.Groups[1].Value.Replace(" ", string.Empty);
            }
            if (found == null)
                return false;
            id = found;
            return true;
        }
    }
}
