using System;
using System.IO;
using System.Xml;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Reads the agent's settings file (agent.config beside the program): the appSettings
    /// entries that CredentialsConfig, DiscoveryConfig and ApplianceConfig hand out.
    /// </summary>
    internal static class AgentSettings
    {
        public const string FILE_NAME = "agent.config";

        public static string Get(string key, string defaultValue)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FILE_NAME);
            if (!File.Exists(path))
                return defaultValue;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement node = (XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
            return node == null ? defaultValue : node.GetAttribute("value");
        }

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(Get(key, null), out value) ? value : defaultValue;
        }
    }
}
