// Part of the Windows PC stand-in: what the PC holds, loaded from its description file, and how it answers
// WMI on it: WQL "SELECT props FROM Class [WHERE Prop = value]" against the instances of a namespace, the
// registry provider StdRegProv against its registry, and new instances written by Put.
// Description (JSON, comments allowed): "accounts" user -> password; "wmi" namespace -> class -> instances
// (objects of property -> value; arrays for array properties, null for NULL); "registry" key path
// ("HKLM\...") -> value name -> value (text: REG_SZ, number: REG_DWORD, "hex:..." text: REG_BINARY,
// array of texts: REG_MULTI_SZ).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WindowsPc
{
    public class Pc
    {
        private const uint ERROR_FILE_NOT_FOUND = 2;
        private const uint WBEM_E_TYPE_MISMATCH = 0x80041005;
        /// <summary>
        /// Only a single equality condition is accepted, unlike WQL on Windows, which also takes
        /// AND, OR, LIKE and other operators; any other query form gives Invalid query here.
        /// </summary>
        private static readonly Regex WQL = new Regex(
            @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<where>\w+)\s*=\s*(?:'(?<value>[^']*)'|""(?<value>[^""]*)""|(?<value>[^\s'""]+)))?\s*$",
            RegexOptions.IgnoreCase);
        private static readonly Dictionary<uint, string> HIVES = new Dictionary<uint, string>
        {
            { 0x80000000, "HKCR" }, { 0x80000001, "HKCU" }, { 0x80000002, "HKLM" }, { 0x80000003, "HKU" }, { 0x80000005, "HKCC" }
        };
        private static readonly string[] REGISTRY_NAMESPACES = { @"root\default", @"root\cimv2" };

        private readonly object m_lock = new object();
        private readonly Dictionary<string, string> m_accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, List<Dictionary<string, object>>>> m_namespaces =
            new Dictionary<string, Dictionary<string, List<Dictionary<string, object>>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Dictionary<string, object>> m_registry =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public string Name
        {
            get { return (string)m_namespaces[@"root\cimv2"]["Win32_ComputerSystem"][0]["Name"]; }
        }

        public string Domain
        {
            get { return (string)m_namespaces[@"root\cimv2"]["Win32_ComputerSystem"][0]["Domain"]; }
        }

        /// <summary>
        /// The MAC of the PC's IP-enabled adapter.
        /// </summary>
        public string MACAddress
        {
            get { return (string)m_namespaces[@"root\cimv2"]["Win32_NetworkAdapterConfiguration"].First(a => Convert.ToBoolean(a["IPEnabled"]))["MACAddress"]; }
        }

        public static Pc Load(string file)
        {
            Pc pc = new Pc();
            JsonDocumentOptions options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), options))
            {
                foreach (JsonProperty account in doc.RootElement.GetProperty("accounts").EnumerateObject())
                    pc.m_accounts[account.Name] = account.Value.GetString();
                foreach (JsonProperty ns in doc.RootElement.GetProperty("wmi").EnumerateObject())
                {
                    Dictionary<string, List<Dictionary<string, object>>> classes = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
                    foreach (JsonProperty cls in ns.Value.EnumerateObject())
                    {
                        classes[cls.Name] = cls.Value.EnumerateArray()
                            .Select(instance => instance.EnumerateObject().ToDictionary(p => p.Name, p => WmiValue(p.Value), StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }
                    pc.m_namespaces[ns.Name] = classes;
                }
                foreach (JsonProperty key in doc.RootElement.GetProperty("registry").EnumerateObject())
                    pc.m_registry[key.Name] = key.Value.EnumerateObject().ToDictionary(v => v.Name, v => RegistryValue(v.Value), StringComparer.OrdinalIgnoreCase);
            }
            return pc;
        }

        /// <summary>
        /// Answers one request of the System.Management stand-in: the rows of a query, the out-parameters of a
        /// method, or nothing for a logon or a new instance.
        /// </summary>
        public List<Dictionary<string, object>> Answer(Dictionary<string, object> header, Dictionary<string, object> parameters)
        {
            string user = header["user"] as string;
            string password;
            if (user == null || !m_accounts.TryGetValue(user.Substring(user.LastIndexOf('\\') + 1), out password) || password != header["password"] as string)
                throw new WmiError(WmiWire.E_ACCESSDENIED, "Access denied ");
            string ns = (string)header["namespace"];
            lock (m_lock)
            {
                Dictionary<string, List<Dictionary<string, object>>> classes;
                if (!m_namespaces.TryGetValue(ns, out classes))
                    throw new WmiError(WmiError.INVALID_NAMESPACE, "Invalid namespace ");
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                switch ((string)header["operation"])
                {
                    case "QUERY":
                        rows = Query(classes, (string)header["query"]);
                        break;
                    case "METHOD":
                        if (!string.Equals((string)header["class"], "StdRegProv", StringComparison.OrdinalIgnoreCase)
                            || !REGISTRY_NAMESPACES.Contains(ns, StringComparer.OrdinalIgnoreCase))
                            throw new WmiError(WmiError.INVALID_CLASS, "Invalid class ");
                        rows.Add(Registry((string)header["method"], parameters));
                        break;
                    case "PUT":
                        Put(classes, (string)header["class"], parameters);
                        break;
                }
                return rows;
            }
        }

        private static List<Dictionary<string, object>> Query(Dictionary<string, List<Dictionary<string, object>>> classes, string wql)
        {
            Match match = WQL.Match(wql ?? string.Empty);
            if (!match.Success)
                throw new WmiError(WmiError.INVALID_QUERY, "Invalid query ");
            List<Dictionary<string, object>> instances;
            if (!classes.TryGetValue(match.Groups["class"].Value, out instances))
                throw new WmiError(WmiError.INVALID_CLASS, "Invalid class ");
            // The class's properties, as the instances name them.
            Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in instances.SelectMany(i => i.Keys))
                properties[name] = properties.ContainsKey(name) ? properties[name] : name;
            string props = match.Groups["props"].Value.Trim();
            List<string> selected = props == "*" ? properties.Values.ToList() : props.Split(',').Select(p => p.Trim()).ToList();
            string where = match.Groups["where"].Success ? match.Groups["where"].Value : null;
            // Property names are checked only against the loaded instances, so a class with no
            // instances accepts any property name and returns no rows; WMI checks names against
            // the class definition.
            if (instances.Count > 0 && selected.Concat(where == null ? new string[0] : new[] { where }).Any(p => !properties.ContainsKey(p)))
                throw new WmiError(WmiError.INVALID_QUERY, "Invalid query ");
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> instance in instances)
            {
                object value;
                if (where != null && !(instance.TryGetValue(where, out value) && value is string
                    && string.Equals((string)value, match.Groups["value"].Value, StringComparison.OrdinalIgnoreCase)))
                    continue;
                Dictionary<string, object> row = new Dictionary<string, object>();
                foreach (string property in selected)
                    row[properties.ContainsKey(property) ? properties[property] : property] = instance.TryGetValue(property, out value) ? value : null;
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// A new instance replaces the one whose first property has the same value, else it is added.
        /// </summary>
        private static void Put(Dictionary<string, List<Dictionary<string, object>>> classes, string className, Dictionary<string, object> values)
        {
            List<Dictionary<string, object>> instances;
            if (!classes.TryGetValue(className, out instances))
                classes[className] = instances = new List<Dictionary<string, object>>();
            string key = values.Keys.FirstOrDefault();
            instances.RemoveAll(i => key != null && i.ContainsKey(key) && string.Equals(Convert.ToString(i[key]), Convert.ToString(values[key]), StringComparison.OrdinalIgnoreCase));
            instances.Add(new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A method of StdRegProv: its out-parameters with ReturnValue 0, or 2 for a key or value the registry lacks.
        /// </summary>
        private Dictionary<string, object> Registry(string method, Dictionary<string, object> parameters)
        {
            object hive;
            string key = HIVES[parameters.TryGetValue("hDefKey", out hive) ? Convert.ToUInt32(hive) : 0x80000002];
            object subKey;
            if (parameters.TryGetValue("sSubKeyName", out subKey) && !string.IsNullOrEmpty((string)subKey))
                key += @"\" + ((string)subKey).Trim('\\');
            object valueName;
            string name = parameters.TryGetValue("sValueName", out valueName) && valueName != null ? (string)valueName : string.Empty;
            bool exists = m_registry.Keys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase) || k.StartsWith(key + @"\", StringComparison.OrdinalIgnoreCase));
            Dictionary<string, object> values;
            m_registry.TryGetValue(key, out values);
            values = values ?? new Dictionary<string, object>();
            Dictionary<string, object> result = new Dictionary<string, object> { { "ReturnValue", exists ? 0u : ERROR_FILE_NOT_FOUND } };
            switch (method)
            {
                case "EnumKey":
                    if (exists)
                        result["sNames"] = m_registry.Keys.Where(k => k.StartsWith(key + @"\", StringComparison.OrdinalIgnoreCase))
                            .Select(k => k.Substring(key.Length + 1).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    break;
                case "EnumValues":
                    if (exists)
                    {
                        result["sNames"] = values.Keys.ToArray();
                        // Only four registry types occur here: 4 for REG_DWORD, 3 for REG_BINARY,
                        // 7 for REG_MULTI_SZ and 1 for REG_SZ. Windows also reports other types,
                        // such as REG_EXPAND_SZ (2) and REG_QWORD (11).
                        result["Types"] = values.Values.Select(v => v is uint ? 4 : v is byte[] ? 3 : v is string[] ? 7 : 1).ToArray();
                    }
                    break;
                case "GetStringValue":
                    return Value<string>(result, values, name, "sValue");
                case "GetDWORDValue":
                    return Value<uint>(result, values, name, "uValue");
                case "GetBinaryValue":
                    return Value<byte[]>(result, values, name, "uValue");
                case "GetMultiStringValue":
                    return Value<string[]>(result, values, name, "sValue");
                case "SetStringValue":
                    if (exists)
                        m_registry[key] = values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase) { [name] = parameters["sValue"] as string };
                    break;
                case "CreateKey":
                    m_registry[key] = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
                    result["ReturnValue"] = 0u;
                    break;
                // Only these eight methods exist in this stub. StdRegProv on Windows also has
                // others, such as GetExpandedStringValue and GetQWORDValue, which give Invalid
                // method here.
                default:
                    throw new WmiError(WmiError.INVALID_METHOD, "Invalid method ");
            }
            return result;
        }

        private static Dictionary<string, object> Value<T>(Dictionary<string, object> result, Dictionary<string, object> values, string name, string outName)
        {
            object value;
            if ((uint)result["ReturnValue"] != 0 || !values.TryGetValue(name, out value))
                result["ReturnValue"] = ERROR_FILE_NOT_FOUND;
            else if (!(value is T))
                result["ReturnValue"] = WBEM_E_TYPE_MISMATCH;
            else
                result[outName] = value;
            return result;
        }

        /// <summary>
        /// JSON numbers and booleans become text here (5 gives "5", true gives "True"), whereas WMI
        /// returns them typed, as UInt32 or Boolean. A WHERE on such a property therefore compares
        /// text.
        /// </summary>
        private static object WmiValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean().ToString();
                case JsonValueKind.Array:
                    return value.EnumerateArray().Select(v => (string)WmiValue(v)).ToArray();
                default:
                    return value.GetRawText();
            }
        }

        private static object RegistryValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Number:
                    return value.GetUInt32();
                case JsonValueKind.Array:
                    return value.EnumerateArray().Select(v => v.GetString()).ToArray();
                default:
                    string text = value.GetString();
                    if (!text.StartsWith("hex:"))
                        return text;
                    return Convert.FromHexString(text.Substring(4).Replace(" ", string.Empty));
            }
        }
    }
}
