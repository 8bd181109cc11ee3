using System.Text.RegularExpressions;

namespace dradaria.agent.module.scripting.wmiquery
{
    public static class RegexCommand
    {
        /// <summary>
        /// Whether the pattern matches anywhere in the input.
        /// </summary>
        public static bool Search(string input, string pattern, bool ignoreCase)
        {
            return Regex.IsMatch(input, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }
    }
}
