/*
 * Names the patch table and its columns as constants, then orders them in FIELDS so that the KB
 * article IDs and the title come first rather than following the constant order. KEYS_PROBE holds
 * those same two columns.
 */
namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Schema of the CIM table "PatchOther".
    /// </summary>
    public static class CimPatchOtherKeys
    {
        public const string TABLE_NAME = "PatchOther";
        public const string FIELD_DESCRIPTION = "Description";
        public const string FIELD_KB_ARTICLE_IDS = "KBArticleIDs";
        public const string FIELD_TITLE = "Title";
        public const string FIELD_MORE_INFO_URLS = "MoreInfoUrls";
        public const string FIELD_INSTALLED_DATE = "InstalledDate";
        public const string FIELD_INSTALLATION_RESULT = "InstallationResult";

        /// <summary>
        /// Reordering this array reorders every record's values when records are built through
        /// CimHelper.AddCimDataTable, since values are laid out by position.
        /// </summary>
        public static readonly string[] FIELDS =
        {
            FIELD_KB_ARTICLE_IDS,
            FIELD_TITLE,
            FIELD_DESCRIPTION,
            FIELD_MORE_INFO_URLS,
            FIELD_INSTALLED_DATE,
            FIELD_INSTALLATION_RESULT
        };

        public static readonly string[] KEYS_PROBE =
        {
            FIELD_KB_ARTICLE_IDS,
            FIELD_TITLE
        };
    }
}
