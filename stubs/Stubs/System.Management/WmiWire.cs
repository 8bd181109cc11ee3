// Stand-in for WMI's DCOM transport (part of the System.Management stand-in): the plain request/response
// protocol between this stand-in and the Windows PC stand-in (stubs/WindowsPc) on TCP 135.
// One request per connection (ManagementScope.Call). A line holds tab-separated name=value fields; a value
// is "-" (NULL), "s" + escaped text, "u" + UInt32, "x" + hex bytes, "S" + comma-separated escaped texts
// or "I" + comma-separated Int32s.
using System.Collections.Generic;
using System.Globalization;

namespace System.Management
{
    internal static class WmiWire
    {
        public const int PORT = 135;
        public const uint E_ACCESSDENIED = 0x80070005;

        public static string Encode(object value)
        {
            if (value == null)
                return "-";
            if (value is string)
                return "s" + Uri.EscapeDataString((string)value);
            if (value is byte[])
                return "x" + BitConverter.ToString((byte[])value).Replace("-", "");
            if (value is int[])
                return "I" + string.Join(",", Array.ConvertAll((int[])value, i => i.ToString(CultureInfo.InvariantCulture)));
            if (value is Array)
            {
                List<string> items = new List<string>();
                foreach (object item in (Array)value)
                    items.Add(Uri.EscapeDataString(Convert.ToString(item, CultureInfo.InvariantCulture)));
                return "S" + string.Join(",", items.ToArray());
            }
            if (value is bool)
                return "s" + value;
            if (value is Enum || value is int || value is long || value is uint || value is ushort || value is short)
                return "u" + unchecked((uint)Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return "s" + Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static object Decode(string text)
        {
            string body = text.Substring(1);
            switch (text[0])
            {
                case 's':
                    return Uri.UnescapeDataString(body);
                case 'u':
                    return uint.Parse(body, CultureInfo.InvariantCulture);
                case 'x':
                    byte[] bytes = new byte[body.Length / 2];
                    for (int i = 0; i < bytes.Length; i++)
                        bytes[i] = byte.Parse(body.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    return bytes;
                case 'S':
                    return body.Length == 0 ? new string[0] : Array.ConvertAll(body.Split(','), Uri.UnescapeDataString);
                case 'I':
                    return body.Length == 0 ? new int[0] : Array.ConvertAll(body.Split(','), i => int.Parse(i, CultureInfo.InvariantCulture));
                default:
                    return null;
            }
        }

        public static string EncodeFields(IEnumerable<KeyValuePair<string, object>> fields)
        {
            List<string> items = new List<string>();
            foreach (KeyValuePair<string, object> field in fields)
                items.Add(field.Key + "=" + Encode(field.Value));
            return string.Join("\t", items.ToArray());
        }

        /// <summary>
        /// The fields of a line, in their order, names compared case-insensitively as WMI does.
        /// </summary>
        public static Dictionary<string, object> DecodeFields(string line)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in line.Split(new char[] { '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = item.IndexOf('=');
                fields[item.Substring(0, eq)] = Decode(item.Substring(eq + 1));
            }
            return fields;
        }
    }
}
