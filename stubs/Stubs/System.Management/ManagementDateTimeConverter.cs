// Stand-in for System.Management.ManagementDateTimeConverter: turns the DMTF date-time text of WMI,
// "yyyyMMddHHmmss.ffffff" followed by the sign and minutes of the offset from UTC ("*" marks a field the source
// left out), into a DateTime.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// The DMTF time as a local time of this machine.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25 || dmtfDate[14] != '.' || (dmtfDate[21] != '+' && dmtfDate[21] != '-'))
                throw new ArgumentOutOfRangeException("dmtfDate");
            DateTime date = new DateTime(Field(dmtfDate, 0, 4, 1), Field(dmtfDate, 4, 2, 1), Field(dmtfDate, 6, 2, 1),
                Field(dmtfDate, 8, 2, 0), Field(dmtfDate, 10, 2, 0), Field(dmtfDate, 12, 2, 0), DateTimeKind.Unspecified);
            date = date.AddTicks(Field(dmtfDate, 15, 6, 0) * 10L);
            if (dmtfDate.Substring(22) == "***")
                return DateTime.SpecifyKind(date, DateTimeKind.Local);
            int offset = Field(dmtfDate, 22, 3, 0) * (dmtfDate[21] == '-' ? -1 : 1);
            return DateTime.SpecifyKind(date.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }

        private static int Field(string text, int start, int length, int missing)
        {
            string field = text.Substring(start, length);
            if (field.Trim('*').Length == 0)
                return missing;
            return int.Parse(field, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
