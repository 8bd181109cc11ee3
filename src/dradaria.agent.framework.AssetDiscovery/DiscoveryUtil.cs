/*
 * Cleans up an application's reported display name by dropping control characters, collapsing runs
 * of whitespace to one space and trimming the ends, and logs both forms at debug level when the
 * name changed.
 */
using System.Text;
using dradaria.agent.framework;

namespace dradaria.agent.framework.AssetDiscovery
{
    public static class DiscoveryUtil
    {
        /// <summary>
        /// An application's name as reported: without control characters, surrounding blanks or runs of blanks.
        /// </summary>
        public static string CleanupApplicationDisplayName(string displayName, IAgentLog logger)
        {
            if (string.IsNullOrEmpty(displayName))
                return string.Empty;
            StringBuilder name = new StringBuilder();
            foreach (char c in displayName)
            {
                // Tabs and line breaks count as control characters, so they are dropped rather
                // than turned into spaces.
                if (char.IsControl(c))
                    continue;
                // A blank that follows a space is skipped, so "x   y" becomes "x y".
                if (char.IsWhiteSpace(c) && name.Length > 0 && name[name.Length - 1] == ' ')
                    continue;
                name.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            string cleaned = name.ToString().Trim();
            if (cleaned != displayName && logger.IsDebugEnabled)
                logger.DebugFormat("CleanupApplicationDisplayName: [{0}] -> [{1}]", displayName, cleaned);
            return cleaned;
        }
    }
}
