/*
 * Keeps one asset tag in three places on the local machine: a WMI instance, a registry value and
 * an XML file in the agent folder. ReadValues gathers what each place holds into a map keyed
 * "wmi", "registry" and "file", with "" where a place holds nothing or fails to read. CheckValues
 * picks one tag from that map, or makes a new one, and repeats it under all three keys.
 * CreateNcentralAssetTag then writes a value only into places that hold no valid tag and reads
 * everything back. A value counts as a tag when its trimmed length is 52.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml;
using Microsoft.Win32;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.ncentralassettag
{
    /// <summary>
    /// The N-central asset tag of this machine, kept in WMI (class NcentralAssetTag, Id "1"), in the registry
    /// (HKLM\SOFTWARE\NcentralAsset, value NcentralAssetTag) and in the agent's NcentralAsset.xml;
    /// the values are keyed "wmi", "registry" and "file".
    /// </summary>
    public class NcentralAssetTag : IDisposable
    {
        internal const string REGISTRY_KEY = @"SOFTWARE\NcentralAsset";
        internal const string VALUE_NAME = "NcentralAssetTag";
        internal const string WMI_CLASS = "NcentralAssetTag";
        internal const string WMI_ID = "1";
        /// <summary>
        /// Shorter, longer or empty values count as no tag, so CreateNcentralAssetTag treats that
        /// place as empty and writes it.
        /// </summary>
        private const int TAG_LENGTH = 52;

        private readonly IAgentLog m_logger;
        private readonly string m_tagFile;

        public NcentralAssetTag(IAgentLog logger, string arg)
        {
            m_logger = logger;
            m_tagFile = Path.Combine(Utility.GetAgentFolder(), Utility.ASSET_TAG_FILE);
        }

        /// <summary>
        /// The tag to register in every place: the one kept already (WMI before registry before file), else a new one.
        /// </summary>
        public Dictionary<string, string> CheckValues()
        {
            Dictionary<string, string> registered = ReadValues();
            string tag = null;
            // The order sets precedence: a valid WMI tag wins even when the registry or file holds
            // a different one, and the winner is trimmed.
            foreach (string place in new string[] { "wmi", "registry", "file" })
            {
                if (IsTag(registered[place]))
                {
                    tag = registered[place].Trim();
                    break;
                }
            }
            if (tag == null)
            {
                // A 36-character GUID, a dash and a 15-character local timestamp give 36 + 1 + 15
                // = 52 characters, so the new tag passes IsTag.
                tag = Guid.NewGuid().ToString() + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                m_logger.DebugFormat("NcentralAssetTag: no tag kept, new tag [{0}]", tag);
            }
            // Nothing is written here; the same tag under every key is a map
            // CreateNcentralAssetTag can take as it is.
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["wmi"] = tag;
            values["registry"] = tag;
            values["file"] = tag;
            return values;
        }

        /// <summary>
        /// Writes each given value where that place keeps no tag; returns what every place keeps afterwards.
        /// </summary>
        public Dictionary<string, string> CreateNcentralAssetTag(Dictionary<string, string> values)
        {
            Dictionary<string, string> registered = ReadValues();
            foreach (KeyValuePair<string, string> value in values)
            {
                // Skips keys other than the three places, places that already hold a valid tag (an
                // existing tag is never overwritten), values that are not valid tags, and WMI off
                // the NT platform. With a tag in WMI only, for example, just the registry and the
                // file are written.
                if (!registered.ContainsKey(value.Key) || IsTag(registered[value.Key]) || !IsTag(value.Value) || (value.Key == "wmi" && !HasWmi()))
                    continue;
                m_logger.DebugFormat("NcentralAssetTag: writing [{0}] to {1}", value.Value, value.Key);
                // Each place fails on its own: the error is logged and the loop goes on to the
                // next place.
                try
                {
                    switch (value.Key)
                    {
                        case "wmi":
                            WriteWmiTag(LocalScope(), value.Value);
                            break;
                        case "registry":
                            // CreateSubKey opens the key, or creates it when it is missing.
                            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY))
                            {
                                key.SetValue(VALUE_NAME, value.Value);
                            }
                            break;
                        case "file":
                            WriteFile(value.Value);
                            break;
                    }
                }
                catch (Exception e)
                {
                    m_logger.ErrorFormat("NcentralAssetTag: writing the {0} tag failed: {1}", value.Key, e.Message);
                }
            }
            // The places are read back rather than the input returned, so the caller sees what
            // actually stuck, including places whose write failed.
            return ReadValues();
        }

        public void Dispose()
        {
        }

        internal static bool IsTag(string value)
        {
            // The check uses the trimmed length, so a 52-character tag with a trailing newline
            // still counts.
            return !string.IsNullOrEmpty(value) && value.Trim().Length == TAG_LENGTH;
        }

        /// <summary>
        /// The UUID of the NcentralAssetTag instance with Id "1" in that WMI namespace, else "".
        /// </summary>
        internal static string ReadWmiTag(ManagementScope scope)
        {
            ObjectQuery query = new ObjectQuery("SELECT Id, UUID FROM " + WMI_CLASS);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            using (ManagementObjectCollection instances = searcher.Get())
            {
                // The first instance whose Id trims to "1" and has a UUID wins, and other
                // instances are ignored. Errors such as a missing class reach the caller, and
                // ReadValues logs them and keeps "".
                foreach (ManagementBaseObject instance in instances)
                {
                    object id = instance["Id"];
                    object uuid = instance["UUID"];
                    if (id != null && WMI_ID == id.ToString().Trim() && uuid != null)
                        return uuid.ToString();
                }
            }
            return string.Empty;
        }

        internal static void WriteWmiTag(ManagementScope scope, string tag)
        {
            // Builds a fresh instance keyed by Id "1" and stores it with Put.
            ManagementObject instance = new ManagementClass(scope, new ManagementPath(WMI_CLASS), null).CreateInstance();
            instance["Id"] = WMI_ID;
            instance["UUID"] = tag;
            instance.Put();
        }

        private static bool HasWmi()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        private static ManagementScope LocalScope()
        {
            // Connect opens the local root\cimv2 namespace right away, so a connection failure
            // throws inside the caller's try block.
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", new ConnectionOptions());
            scope.Connect();
            return scope;
        }

        private Dictionary<string, string> ReadValues()
        {
            // Every place starts as "", which IsTag rejects, so a missing or unreadable place
            // reads as no tag.
            Dictionary<string, string> values = new Dictionary<string, string>();
            values["wmi"] = string.Empty;
            values["registry"] = string.Empty;
            values["file"] = string.Empty;
            // Each place is read in its own try, so one failure doesn't hide the others.
            try
            {
                if (HasWmi())
                    values["wmi"] = ReadWmiTag(LocalScope());
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("NcentralAssetTag: reading the WMI tag failed: {0}", e.Message);
            }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY))
                {
                    // A missing key or a missing value leaves "", since Convert.ToString of null
                    // gives "".
                    if (key != null)
                        values["registry"] = Convert.ToString(key.GetValue(VALUE_NAME));
                }
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("NcentralAssetTag: reading the registry tag failed: {0}", e.Message);
            }
            try
            {
                if (File.Exists(m_tagFile))
                    values["file"] = ReadFile();
            }
            catch (Exception e)
            {
                m_logger.ErrorFormat("NcentralAssetTag: reading {0} failed: {1}", m_tagFile, e.Message);
            }
            m_logger.DebugFormat("NcentralAssetTag: wmi [{0}] registry [{1}] file [{2}]", values["wmi"], values["registry"], values["file"]);
            return values;
        }

        private string ReadFile()
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, the loader fetches no external DTD or entity.
            doc.XmlResolver = null;
            doc.Load(m_tagFile);
            XmlElement tag = (XmlElement)doc.SelectSingleNode("/NcentralAsset/" + VALUE_NAME);
            // A file without the NcentralAsset/NcentralAssetTag element reads as "".
            return tag == null ? string.Empty : tag.InnerText;
        }

        private void WriteFile(string tag)
        {
            // The whole document is built anew and overwrites the file, so anything else in it is
            // lost.
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("NcentralAsset");
            XmlElement node = doc.CreateElement(VALUE_NAME);
            node.InnerText = tag;
            root.AppendChild(node);
            doc.AppendChild(root);
            // The agent folder is created first when it does not exist, since Save needs the
            // folder to be there.
            Directory.CreateDirectory(Path.GetDirectoryName(m_tagFile));
            doc.Save(m_tagFile);
        }
    }
}
