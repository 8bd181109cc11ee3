using System;
using System.Collections;
using System.Globalization;
using System.IO;
using dradaria.agent.framework;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Helpers shared by the agent's modules.
    /// </summary>
    public static class Utility
    {
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        private static readonly string[] TIME_FORMATS = { "yyyyMMddHHmmss", "yyyyMMdd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "M/d/yyyy", "M/d/yyyy H:mm:ss" };
        internal const string ASSET_TAG_FILE = "NcentralAsset.xml";

        public static string GetCacheFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
        }

        public static string GetTempFolder()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// The agent's folder (setting AgentFolder, relative to the program's folder); it keeps the asset tag file.
        /// </summary>
        internal static string GetAgentFolder()
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AgentSettings.Get("AgentFolder", ".")));
        }

        /// <summary>
        /// Turns a date as devices report it (DMTF "yyyyMMddHHmmss.ffffff+zzz", "yyyyMMdd", ...) into
        /// "yyyy-MM-dd HH:mm:ss"; null when the text is no date.
        /// </summary>
        public static string FormatTimeString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            string text = value.Trim();
            int dot = text.IndexOf('.');
            if (dot == 14)
                text = text.Substring(0, dot);
            DateTime date;
            if (!DateTime.TryParseExact(text, TIME_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return null;
            return FormatTimeString(date);
        }

        public static string FormatTimeString(DateTime value)
        {
            return DtTm_ToString_InvariantCulture(value, TIME_FORMAT);
        }

        public static string DtTm_ToString_InvariantCulture(DateTime value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The scan property of that key as text; "" when it is missing.
        /// </summary>
        public static string ExtractParameter(Hashtable properties, string key)
        {
            object value = properties[key];
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// Copies the agent's asset tag file into the temp folder, where a probe finds it through ADMIN$\Temp;
        /// true when the copy is there.
        /// </summary>
        public static bool CopyAssetTagToWindowsTemp(IAgentLog logger)
        {
            string source = Path.Combine(GetAgentFolder(), ASSET_TAG_FILE);
            string destination = Path.Combine(GetTempFolder(), ASSET_TAG_FILE);
            try
            {
                if (File.Exists(source))
                    FileIOHelper.CopySimple(null, source, destination, true);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Copying {0} to {1} failed: {2}", source, destination, e.Message);
            }
            return File.Exists(destination);
        }
    }
}
