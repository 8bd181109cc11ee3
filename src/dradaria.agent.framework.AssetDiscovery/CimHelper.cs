/*
 * Helpers the scanners share to turn collected values into asset data. Values for each record are
 * gathered in a string dictionary through AddDataValue. AddCimDataTable then lays each record out
 * as a value array in a schema's FIELDS order and appends the table to a list.
 * CreateRemoteAssetData wraps the tables with the host names, and OutputAssetData renders the
 * result as text. ValidateDate and reorderVMwareUUID normalise single values before they are
 * stored.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Builds the CIM tables of an asset from the rows the scanners gather.
    /// </summary>
    public static class CimHelper
    {
        /// <summary>
        /// Column names of the OperatingSystem table. From REPORTEDOS to LICENSETYPE, leaving out
        /// VARIABLEVALUE, they are the strings of OperatingSystemKeys.FIELDS in the same order, so
        /// changing one side alone leaves that value out of its column.
        /// </summary>
        public const string REPORTEDOS = "ReportedOS";
        public const string VERSION = "Version";
        public const string OTHERTYPEDESCRIPTION = "OtherTypeDescription";
        public const string OSARCHITECTURE = "OSArchitecture";
        public const string OSTYPE = "OSType";
        public const string INSTALLDATE = "InstallDate";
        public const string VARIABLEVALUE = "VariableValue";
        public const string CSDVERSION = "CSDVersion";
        public const string SERVICEPACKMAJOR = "ServicePackMajorVersion";
        public const string SERVICEPACKMINOR = "ServicePackMinorVersion";
        public const string SERIALNUMBER = "SerialNumber";
        public const string OPERATINGSYSTEMSKU = "OperatingSystemSKU";
        public const string OSPRODUCTSUITE = "OSProductSuite";
        public const string SUITEMASK = "SuiteMask";
        public const string PUBLISHER = "Publisher";
        public const string WPRODUCTTYPE = "ProductType";
        public const string LASTBOOTUPTIME = "LastBootUpTime";
        public const string TIMESYSTEMUP = "TimeSystemUp";
        public const string LICENSEKEY = "LicenseKey";
        public const string LICENSETYPE = "LicenseType";

        /// <summary>
        /// Lower bound for ValidateDate; dates on or after it are kept.
        /// </summary>
        private static readonly DateTime EARLIEST_DATE = new DateTime(1980, 1, 1);

        public static void AddDataValue(Dictionary<string, string> data, string field, string value)
        {
            // Null is stored as an empty string, and an existing field is overwritten, so
            // dictionaries filled only here never hold null.
            data[field] = value == null ? string.Empty : value;
        }

        public static string FindDataValue(Dictionary<string, string> data, string field)
        {
            string value;
            // Returns null for an absent field, which, for a dictionary filled through
            // AddDataValue, tells absence apart from an empty value.
            return data.TryGetValue(field, out value) ? value : null;
        }

        /// <summary>
        /// Adds a table of these records; when addEmpty is false a table without records is left out.
        /// </summary>
        public static void AddCimDataTable(List<T_CimData> cims, string tableName, string[] fields, string[] keys, Dictionary<string, string>[] records, bool addEmpty)
        {
            // With addEmpty true, zero records still give a table that carries its field and key
            // names but no rows.
            if (records.Length == 0 && !addEmpty)
                return;
            T_CimRecord[] cimRecords = new T_CimRecord[records.Length];
            for (int i = 0; i < records.Length; i++)
            {
                // One slot per schema field, in FIELDS order. Fields a record lacks or holds as
                // null become empty strings, and entries not named in fields are dropped: with
                // fields [A, B] and the record {B: x, C: y} the values are ["", x].
                string[] values = new string[fields.Length];
                for (int f = 0; f < fields.Length; f++)
                {
                    string value;
                    values[f] = records[i].TryGetValue(fields[f], out value) && value != null ? value : string.Empty;
                }
                cimRecords[i] = new T_CimRecord { CimValueFields = values };
            }
            // The fields and keys arrays are assigned as given, not copied, so every table built
            // from a static schema array shares that array.
            cims.Add(new T_CimData { CimTableName = tableName, CimFieldNames = fields, CimKeyNames = keys, CimRecords = cimRecords });
        }

        public static void AddCimDataTable(List<T_CimData> cims, string tableName, string[] fields, string[] keys, Dictionary<string, string>[] records)
        {
            // Empty tables are left out by default.
            AddCimDataTable(cims, tableName, fields, keys, records, false);
        }

        public static void AddCimDataTable(List<T_CimData> cims, string tableName, string[] fields, string[] keys, Dictionary<string, string> record)
        {
            // A single record always makes a one-row table, since the wrapping array is never
            // empty.
            AddCimDataTable(cims, tableName, fields, keys, new Dictionary<string, string>[] { record }, false);
        }

        /// <summary>
        /// A date a device reports, or now when it lies in the future or before 1980.
        /// </summary>
        public static DateTime ValidateDate(DateTime value)
        {
            // Checked against the local clock at call time. A date before EARLIEST_DATE or later
            // than now becomes the current time, and the boundary date itself is kept.
            if (value > DateTime.Now || value < EARLIEST_DATE)
                return DateTime.Now;
            return value;
        }

        /// <summary>
        /// Turns the SMBIOS byte order of a VMware UUID into the order VMware shows
        /// (the first three groups reversed byte by byte).
        /// </summary>
        public static string reorderVMwareUUID(string uuid)
        {
            // Anything that does not split into five dash-separated groups is returned unchanged.
            string[] groups = uuid.Split('-');
            if (groups.Length != 5)
                return uuid;
            // Only groups 0 to 2 are reversed, in two-character steps, and the last two groups
            // stay as they are. For 00112233-4455-6677-8899-aabbccddeeff the result is
            // 33221100-5544-7766-8899-aabbccddeeff.
            for (int g = 0; g < 3; g++)
            {
                string reversed = string.Empty;
                for (int i = groups[g].Length - 2; i >= 0; i -= 2)
                    reversed += groups[g].Substring(i, 2);
                groups[g] = reversed;
            }
            return string.Join("-", groups);
        }

        /// <summary>
        /// The asset as lines of text: its names, then each table with one line per record.
        /// </summary>
        public static string[] OutputAssetData(T_AssetData assetData)
        {
            List<string> lines = new List<string>();
            // The first line always carries the three names, even when they are null, which
            // string.Format prints as empty.
            lines.Add(string.Format("HostName={0} ScanIp={1} FQDN={2}", assetData.HostName, assetData.ScanIp, assetData.FQDN));
            // Null pair or table arrays are skipped, so asset data built with null keyValuePairs
            // still renders.
            if (assetData.KeyValuePairs != null)
            {
                foreach (T_KeyValuePair pair in assetData.KeyValuePairs)
                    lines.Add(string.Format("{0}={1}", pair.Key, pair.Value));
            }
            if (assetData.CimData != null)
            {
                foreach (T_CimData cim in assetData.CimData)
                {
                    lines.Add(string.Format("[{0}]", cim.CimTableName));
                    // Each record becomes one indented line of name=value pairs joined by "; ",
                    // such as "  DisplayName=x; Version=1", pairing names and values by index.
                    foreach (T_CimRecord record in cim.CimRecords)
                    {
                        List<string> values = new List<string>();
                        for (int i = 0; i < cim.CimFieldNames.Length; i++)
                            values.Add(cim.CimFieldNames[i] + "=" + record.CimValueFields[i]);
                        lines.Add("  " + string.Join("; ", values.ToArray()));
                    }
                }
            }
            return lines.ToArray();
        }

        public static T_AssetData CreateRemoteAssetData(string hostName, string scanIp, string fqdn, T_CimData[] cims, T_KeyValuePair[] keyValuePairs)
        {
            // The arrays are stored as passed, and a null stays null.
            return new T_AssetData { HostName = hostName, ScanIp = scanIp, FQDN = fqdn, CimData = cims, KeyValuePairs = keyValuePairs };
        }
    }
}
