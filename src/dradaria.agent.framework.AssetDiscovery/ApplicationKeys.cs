/*
 * Column list and key columns for application records. A table built from these arrays by
 * CimHelper.AddCimDataTable carries one value per FIELDS entry, in this order.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "Application".
    /// </summary>
    public static class ApplicationKeys
    {
        public static readonly string[] FIELDS =
        {
            "DisplayName",
            "Publisher",
            "Version",
            "ProductId",
            "LicenseKey",
            "LicenseType",
            "InstallationDate"
        };

        public static readonly string[] KEYS =
        {
            "DisplayName",
            "Version"
        };
    }
}
