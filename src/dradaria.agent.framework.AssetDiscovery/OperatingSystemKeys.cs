/*
 * Table name and column list for operating-system records. ProbeSelfDiscovery passes CLASS_NAME as
 * the table name and fills ReportedOS, Version, CSDVersion and OSArchitecture, leaving the other
 * fifteen columns empty. Scanners address these columns through CimHelper's constants, which have
 * the same text, and ReportedOS is the only key.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "OperatingSystem".
    /// </summary>
    public static class OperatingSystemKeys
    {
        public const string CLASS_NAME = "OperatingSystem";

        public static readonly string[] FIELDS =
        {
            "ReportedOS",
            "Version",
            "OtherTypeDescription",
            "OSArchitecture",
            "OSType",
            "InstallDate",
            "CSDVersion",
            "ServicePackMajorVersion",
            "ServicePackMinorVersion",
            "SerialNumber",
            "OperatingSystemSKU",
            "OSProductSuite",
            "SuiteMask",
            "Publisher",
            "ProductType",
            "LastBootUpTime",
            "TimeSystemUp",
            "LicenseKey",
            "LicenseType"
        };

        public static readonly string[] KEYS =
        {
            "ReportedOS"
        };
    }
}
