using System;
using System.Text;

namespace dradaria.agent.module.asset.helpers
{
    /// <summary>
    /// Reads the Windows licence of a device: its channel, and its product key from DigitalProductId.
    /// </summary>
    public static class LicenseUtil
    {
        private const string KEY_DIGITS = "BCDFGHJKMPQRTVWXY2346789";
        private const int KEY_OFFSET = 52;
        // The key of a volume licence (KMS, MAK) is not kept in DigitalProductId: its bytes are zero.
        private const string VOLUME_KEY = "BBBBB-BBBBB-BBBBB-BBBBB-BBBBB";

        /// <summary>
        /// The channel a licensing description names ("Windows(R) Operating System, RETAIL channel" gives
        /// "RETAIL"); "" when it names none.
        /// </summary>
        public static string GetLicenseType(string description)
        {
            if (string.IsNullOrEmpty(description))
                return string.Empty;
            int end = description.LastIndexOf(" channel", StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                return string.Empty;
            int start = description.LastIndexOf(',', end) + 1;
            return description.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// Decodes the product key of a DigitalProductId (its bytes as comma-separated numbers); true, with the
        /// key, when it is the key of a volume licence.
        /// </summary>
        public static bool IsVolumeLicenseKey(string digitalProductId, ref string key)
        {
            if (string.IsNullOrEmpty(digitalProductId))
                return false;
            string[] items = digitalProductId.Split(',');
            if (items.Length < KEY_OFFSET + 15)
                return false;
            byte[] bytes = new byte[15];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(items[KEY_OFFSET + i].Trim());
            string decoded = DecodeKey(bytes);
            if (decoded != VOLUME_KEY)
                return false;
            key = decoded;
            return true;
        }

        /// <summary>
        /// The 25 characters of a product key from its 15 bytes (base 24; since Windows 8 an "N" is placed
        /// where the last digit points).
        /// </summary>
        private static string DecodeKey(byte[] bytes)
        {
            bool hasN = ((bytes[14] / 6) & 1) != 0;
            bytes[14] = (byte)(bytes[14] & 0xF7);
            char[] digits = new char[25];
            int last = 0;
            for (int i = 24; i >= 0; i--)
            {
                int current = 0;
                for (int j = 14; j >= 0; j--)
                {
                    current = current * 256 + bytes[j];
                    bytes[j] = (byte)(current / 24);
                    current %= 24;
                }
                digits[i] = KEY_DIGITS[current];
                last = current;
            }
            string text = new string(digits);
            if (hasN)
                text = text.Substring(1, last) + "N" + text.Substring(last + 1);
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < 25; i += 5)
                result.Append(i == 0 ? "" : "-").Append(text, i, 5);
            return result.ToString();
        }
    }
}
